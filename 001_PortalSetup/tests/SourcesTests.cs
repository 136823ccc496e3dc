/*
 * Covers UpgradeSources and WindowsInstallerSources. It checks which products get an upgrade
 * source, how package names are checked and how Prepare stops when the embedded package fails its
 * pinned hash. It also checks how an msiexec log is scanned for rollback errors and how
 * source-list reads grow their buffer. FakeSources records every call, so a test can prove nothing
 * was registered.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using PortalSetup;
using Xunit;

public class SourcesTests
{
    /// <summary>
    /// A host state planning Upgrade with exactly one product.
    /// </summary>
    static HostState Upgrade(Product p) { var s = new HostState { Plan = "Upgrade" }; s.Products.Add(p); return s; }
    /// <summary>
    /// The fully installed, machine-context 6.16.2 Central product that Targets accepts.
    /// </summary>
    static Product Old() => new Product { Code = Engine.OldCode, Version = "6.16.2", Family = "Central", Context = "MACHINE", State = 5, ContextState = 5 };

    sealed class FakeSources : IInstallerSources
    {
        public readonly List<string> Calls = new List<string>();
        /// <summary>
        /// Every property other than PackageName and LastUsedType reads as C:\Sources\.
        /// </summary>
        public string Get(string code, string property) { Calls.Add("Get " + property); return property == "PackageName" ? "Host-6.16.2.msi" : property == "LastUsedType" ? "n" : @"C:\Sources\"; }
        public string[] Enumerate(string code) { Calls.Add("Enumerate"); return new[] { @"C:\Sources\" }; }
        public void Add(string code, string directory) { Calls.Add("Add"); }
        public void Prefer(string code, string directory) { Calls.Add("Prefer"); }
    }

    [Fact]
    public void TargetsArePlainCentralProductsOfKnownCodes()
    {
        // An unknown product code or an advertised product throws. The current NewCode product
        // needs no source, so the result is empty.
        Assert.Single(UpgradeSources.Targets(Upgrade(Old())));
        var unknown = Old(); unknown.Code = "{C07D4B07-CDBF-48EE-914D-C4679A6E5592}";
        Assert.Throws<InvalidOperationException>(() => UpgradeSources.Targets(Upgrade(unknown)));
        var advertised = Old(); advertised.State = advertised.ContextState = INSTALLSTATE.ADVERTISED;
        Assert.Throws<InvalidOperationException>(() => UpgradeSources.Targets(Upgrade(advertised)));
        var current = Old(); current.Version = "6.16.4"; current.Code = Engine.NewCode;
        Assert.Empty(UpgradeSources.Targets(Upgrade(current)));
        Assert.Equal("Host-6.16.2.msi", UpgradeSources.PackageFile("Host-6.16.2.msi"));
        // Only a bare .msi file name passes. A relative or absolute path, another extension, or
        // blank text each throw.
        foreach (var bad in new[] { @"..\Host-6.16.2.msi", @"C:\Sources\Host-6.16.2.msi", "Host-6.16.2.exe", " " })
            Assert.Throws<InvalidOperationException>(() => UpgradeSources.PackageFile(bad));
    }

    [Fact]
    public void PrepareStopsAtTheSealedPackageHash()
    {
        // The folder is never created here, and Prepare must still leave it absent after blocking.
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var evidence = new List<SourceEvidence>(); var checkpoints = new List<string>(); var protectedPaths = new List<string>();
        var api = new FakeSources();
        // The last callback throws if reached, which proves validation never runs once the hash
        // check fails.
        var error = Assert.Throws<InvalidOperationException>(() => UpgradeSources.Prepare(folder, Upgrade(Old()), evidence, api, checkpoints.Add, protectedPaths.Add, e => throw new InvalidOperationException("validate")));
        // The placeholder package cannot match the pinned SHA-256, so nothing is written or registered.
        Assert.Equal("內嵌舊來源雜湊不符", error.Message);
        // The checkpoints show metadata read, then blocked. The evidence holds BLOCKED with the
        // pinned hash, and the protected path is registered, yet no source is added and the folder
        // stays absent.
        Assert.Equal(new[] { "SOURCE_METADATA", "SOURCE_BLOCKED" }, checkpoints);
        Assert.Equal(("BLOCKED", "Host-6.16.2.msi", Engine.OldHash), (evidence[0].Status, evidence[0].PackageName, evidence[0].Sha256));
        Assert.Equal(Path.Combine(folder, "VerifiedUpgradeSources"), protectedPaths[0]);
        Assert.DoesNotContain("Add", api.Calls);
        Assert.False(Directory.Exists(folder));
        // An Install plan needs no old source and returns without error, while an Upgrade plan
        // with no product throws.
        UpgradeSources.Prepare(folder, new HostState { Plan = "Install" }, new List<SourceEvidence>(), api, checkpoints.Add, protectedPaths.Add, e => { });
        Assert.Throws<InvalidOperationException>(() => UpgradeSources.Prepare(folder, new HostState { Plan = "Upgrade" }, new List<SourceEvidence>(), api, checkpoints.Add, protectedPaths.Add, e => { }));
    }

    [Fact]
    public void LogReviewKeepsSixLinesBeforeAndThreeAfterARollbackError()
    {
        var log = Path.GetTempFileName();
        File.WriteAllLines(log, Enumerable.Range(1, 12).Select(i => i == 8 ? "MSI (s) Error in rollback skipped" : "line " + i));
        var review = UpgradeSources.AnalyzeLog(log);
        Assert.Equal(("ROLLBACK_WARNING_REQUIRES_REVIEW", true), (review.Status, review.RollbackWarning));
        Assert.Equal(new[] { "line 2", "line 3", "line 4", "line 5", "line 6", "line 7", "MSI (s) Error in rollback skipped", "line 9", "line 10", "line 11" }, review.WarningLines);
        File.WriteAllLines(log, new[] { "line 1" });
        // A log without the error reads as READ_NO_ROLLBACK_WARNING, and a missing file gives
        // LOG_UNREADABLE rather than an exception.
        Assert.Equal("READ_NO_ROLLBACK_WARNING", UpgradeSources.AnalyzeLog(log).Status);
        File.Delete(log);
        Assert.Equal("LOG_UNREADABLE", UpgradeSources.AnalyzeLog(log).Status);
    }

    [Fact]
    public void SourceReadsGrowOnMoreDataAndEndOnNoMoreItems()
    {
        var sources = new WindowsInstallerSources();
        // Requests LastUsedSource for the old product through MsiSourceListGetInfoW.
        var request = WindowsInstallerSources.Request("MsiSourceListGetInfoW", Engine.OldCode, WindowsInstallerSources.Product, null, "LastUsedSource");
        var value = sources.Read(request, (SourceApiCall call, StringBuilder buffer, ref uint count) =>
        {
            // Returns 234 with count 600 until offered at least 601, which is room for 600
            // characters plus a terminator, and then fills the buffer.
            if (count < 601) { count = 600; return 234; }
            buffer.Append(new string('x', 600)); count = 600; return 0;
        }, false);
        Assert.Equal(600, value.Length);
        // The first call offers 256. After the 234 reply, the second offers 600 + 1 = 601.
        Assert.Equal(new uint?[] { 256, 601 }, sources.Calls.Select(c => c.CapacityIn));
        // A last argument of true turns 259 into null, while false raises it as a Win32Exception
        // with code 259.
        Assert.Null(sources.Read(request, (SourceApiCall call, StringBuilder buffer, ref uint count) => 259, true));
        Assert.Equal(259, Assert.Throws<Win32Exception>(() => sources.Read(request, (SourceApiCall call, StringBuilder buffer, ref uint count) => 259, false)).NativeErrorCode);
        // A reported size of 1048576 is refused outright. A size that grows by one on every reply
        // ends in an IOException.
        Assert.Throws<InvalidOperationException>(() => sources.Read(request, (SourceApiCall call, StringBuilder buffer, ref uint count) => { count = 1048576; return 234; }, false));
        Assert.Throws<IOException>(() => sources.Read(request, (SourceApiCall call, StringBuilder buffer, ref uint count) => { count++; return 234; }, false));
    }
}
