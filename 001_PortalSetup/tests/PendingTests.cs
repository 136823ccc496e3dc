/*
 * Covers PendingCheck: parsing pending-rename paths with their prefixes and judging each source
 * and destination pair as blocking the host or not. It also covers rolling the pairs up into a
 * report status, which RequireReady enforces.
 */
using System;
using PortalSetup;
using Xunit;

public class PendingTests
{
    /// <summary>
    /// A null destination stands for a missing one and an empty string for an empty one. Both
    /// readers throw, so any pair that made Assess read patch or updater data fails the test.
    /// </summary>
    static PendingPair Assess(string source, string destination)
    {
        var row = new PendingPair { ValueName = "PendingFileRenameOperations", Source = PendingCheck.Parse(source), Destination = destination == null ? null : PendingCheck.Parse(destination) };
        PendingCheck.Assess(row, p => throw new InvalidOperationException("no patch read expected"), p => throw new InvalidOperationException("no updater read expected"));
        return row;
    }

    [Fact]
    public void PathsAreParsedWithTheirPrefixes()
    {
        var replace = PendingCheck.Parse(@"!\??\C:\Temp\a.txt");
        Assert.Equal("REPLACE", replace.Prefix);
        Assert.EndsWith(@"C:\Temp\a.txt", replace.Normalized);
        var unknown = PendingCheck.Parse(@"*1\??\C:\Temp\a.txt");
        // An unknown prefix is kept as written, marked unverified and left without a normalized
        // path, though a candidate path is still derived.
        Assert.Equal(("*1", false, null), (unknown.Prefix, unknown.PrefixSemanticsVerified, unknown.Normalized));
        Assert.EndsWith(@"C:\Temp\a.txt", unknown.Candidate);
        Assert.Equal("", PendingCheck.Parse("").Candidate);
        // Stream names, "..", relative, wildcard and UNC paths are reported through Error instead
        // of being thrown.
        foreach (var bad in new[] { @"C:\Temp\a:stream", @"C:\Temp\..\Windows", @"Temp\a.txt", @"C:\Temp\*.txt", @"\\server\share\a" })
            Assert.NotNull(PendingCheck.Parse(bad).Error);
    }

    [Fact]
    public void PairsBlockUnlessProvenUnrelated()
    {
        var plain = Assess(@"\??\C:\Temp\a.txt", @"!\??\C:\Temp\b.txt");
        // Only a cleanly parsed pair with no link to the host is non-blocking. A missing
        // destination or an invalid source blocks.
        Assert.Equal(("NO_DIRECT_HOST_DEPENDENCY_MATCH", false), (plain.Relation, plain.BlocksHost));
        Assert.True(Assess(@"\??\C:\Temp\a.txt", null).BlocksHost);
        Assert.True(Assess(@"\??\C:\Temp\a:b", "").BlocksHost);
        var named = Assess(@"\??\C:\Temp\SelravanPortalLocalInfo.zip", "");
        Assert.Equal(("POSSIBLE_LOCALINFO_INPUT", true), (named.Relation, named.BlocksHost));
        // Matching the runtime file name ignores case.
        Assert.Equal("INSTALLER_OR_RUNTIME_FILE", Assess(@"\??\C:\Temp\a.tmp", @"\??\C:\Temp\MSIEXEC.EXE").Relation);
        var renamed = Assess(@"*1\??\C:\Temp\a.txt", @"\??\C:\Temp\b.txt");
        // With an unknown prefix the pair blocks either way; only the Reason changes with whether
        // a destination is given.
        Assert.Equal(("UNKNOWN", true), (renamed.Relation, renamed.BlocksHost));
        Assert.StartsWith("非空目的路徑", renamed.Reason);
        var deleted = Assess(@"*1\??\C:\Temp\a.txt", "");
        Assert.Equal(("UNKNOWN", true), (deleted.Relation, deleted.BlocksHost));
        Assert.StartsWith("有候選路徑", deleted.Reason);
        // A lower-case product code still matches, so the code comparison ignores case.
        Assert.True(PendingCheck.PatchTargetsHost(new PatchEvidence { TargetProductCodes = new[] { Engine.OldCode.ToLowerInvariant() } }));
    }

    [Fact]
    public void ReportsNeedReviewForAnyBlockOrError()
    {
        var report = new PendingReport();
        // No pairs gives NO_PENDING_PAIRS. One non-blocking pair gives a status that RequireReady
        // accepts.
        PendingCheck.Finish(report);
        Assert.Equal("NO_PENDING_PAIRS", report.Status);
        report.Pairs.Add(Assess(@"\??\C:\Temp\a.txt", ""));
        PendingCheck.Finish(report);
        Assert.Equal("NO_DIRECT_HOST_CONFLICT_IDENTIFIED", report.Status);
        PendingCheck.RequireReady(report);
        // One blocking pair is enough to make the status NEEDS_REVIEW, add a Blocks line with the
        // value name, source and missing-destination marker, and make RequireReady throw.
        report.Pairs.Add(Assess(@"\??\C:\Temp\a.txt", null));
        PendingCheck.Finish(report);
        Assert.Equal("NEEDS_REVIEW", report.Status);
        Assert.StartsWith(@"PendingFileRenameOperations[0]：\??\C:\Temp\a.txt → <目的缺失>；", report.Blocks[0]);
        Assert.Throws<InvalidOperationException>(() => PendingCheck.RequireReady(report));
        // A read error alone gives NEEDS_REVIEW, even with no pairs.
        report = new PendingReport { Error = "Session Manager 登錄讀取失敗" };
        PendingCheck.Finish(report);
        Assert.Equal("NEEDS_REVIEW", report.Status);
    }
}
