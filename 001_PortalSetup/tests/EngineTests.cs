/*
 * Covers Engine's decisions: mapping msiexec exit codes to a result and building the msiexec
 * command line. It also covers deciding Keep, classifying inspection failures by stage and
 * exception, and accepting installed or advertised products. Product properties are supplied
 * through Reader, so each case controls exactly what Engine reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using PortalSetup;
using Xunit;

public class EngineTests
{
    [Fact]
    public void ExitCodesNeedAHealthyHostToSucceed()
    {
        // Even exit code 0 yields NeedsIT when the second argument is false, so Complete needs a
        // healthy host as well as a clean exit.
        Assert.Equal(new[] { "Complete", "RestartRequired", "RestartInitiatedNeedsIT", "Cancelled", "NeedsIT", "NeedsIT" },
            new[] { Engine.ExitStatus(0, true), Engine.ExitStatus(3010, true), Engine.ExitStatus(1641, true), Engine.ExitStatus(1602, true), Engine.ExitStatus(1603, true), Engine.ExitStatus(0, false) });
        // Both paths are quoted and the UI is passive. A restart is refused and the Restart
        // Manager is disabled. The verbose log goes to the given path.
        Assert.Equal("/i \"C:\\T\\Host-6.16.4.msi\" /passive /norestart REBOOT=ReallySuppress MSIRESTARTMANAGERCONTROL=Disable /L*v \"C:\\T\\msi.log\"", Engine.MsiArguments(@"C:\T\Host-6.16.4.msi", @"C:\T\msi.log"));
        // A double quote inside the package path would end the quoted argument early and turn the
        // rest into extra switches, so the call throws.
        Assert.Throws<InvalidOperationException>(() => Engine.MsiArguments("C:\\T\\a\" /qn.msi", "log"));
    }

    [Fact]
    public void KeepIsDecidedOnlyForACompleteInventory()
    {
        // Keep stands only with Healthy set and no Problems. A single problem, or a default state,
        // makes Decide throw instead of returning a plan.
        Assert.Equal("Keep", Engine.Decide(new HostState { Plan = "Keep", Healthy = true }));
        var unfinished = new HostState { Plan = "Keep" }; unfinished.Problems.Add("階段=PLATFORM");
        Assert.Throws<InvalidOperationException>(() => Engine.Decide(unfinished));
        Assert.Throws<InvalidOperationException>(() => Engine.Decide(new HostState()));
    }

    [Fact]
    public void InspectionFailuresAreClassified()
    {
        // The same exception can map to different kinds depending on stage. A plain
        // InvalidOperationException is FAMILY_CONFLICT under FAMILY_IDENTITY but CHECK_FAILED
        // under PLATFORM. A Win32Exception wrapped in an InvalidOperationException is classified
        // by the inner error.
        var cases = new (string Stage, Exception Error, string Kind)[]
        {
            ("PRODUCT_CONTEXT", new Win32Exception(5), "ACCESS_DENIED"),
            ("PRODUCT_PROPERTIES", new InvalidOperationException("ProductCode=x", new Win32Exception(1605)), "PRODUCT_NOT_REGISTERED"),
            ("PRODUCT_PROPERTIES", new Win32Exception(1612), "QUERY_FAILED"),
            ("FAMILY_IDENTITY", new Win32Exception(1605), "PRODUCT_NOT_REGISTERED"),
            ("FAMILY_IDENTITY", new InvalidOperationException("產品與 MSI 身分不一致"), "FAMILY_CONFLICT"),
            ("NATIVE_REGISTRATION", new InvalidOperationException("讀取對象=x", new UnauthorizedAccessException()), "ACCESS_DENIED"),
            ("PAYLOAD_HASH_ACL", new FileNotFoundException(), "FILE_READ_FAILED"),
            ("PLATFORM", new InvalidOperationException("需要 Windows"), "CHECK_FAILED"),
        };
        foreach (var c in cases)
        {
            // Starting from a healthy Keep state shows that InspectionFailure overrides both Plan
            // and Healthy.
            var s = new HostState { Stage = c.Stage, Plan = "Keep", Healthy = true };
            Engine.InspectionFailure(s, c.Error);
            Assert.Equal((c.Kind, "NeedsIT", false), (s.Status, s.Plan, s.Healthy));
            Assert.Equal(c.Stage, s.Errors[0].Stage);
        }
        // Only the NATIVE_REGISTRATION stage also sets the Native text, and the native error code
        // is kept on the recorded error.
        var native = new HostState { Stage = "NATIVE_REGISTRATION" };
        Engine.InspectionFailure(native, new Win32Exception(5));
        Assert.Equal(("讀取權限不足", 5), (native.Native, native.Errors[0].NativeCode.Value));
    }

    /// <summary>
    /// An unlisted name throws KeyNotFoundException, so reading any property a case does not supply
    /// fails the test.
    /// </summary>
    static Func<string, string> Reader(Dictionary<string, string> values) => name => values[name];

    [Fact]
    public void ProductContextMustBeMachineAndWithoutTransforms()
    {
        var p = new Product { Code = Engine.NewCode, State = INSTALLSTATE.DEFAULT };
        // State "5" with empty Transforms is the accepted machine case. The product's own State
        // must equal the context State read back.
        Engine.CheckProductContext(p, Reader(new Dictionary<string, string> { ["State"] = "5", ["Transforms"] = "" }));
        Assert.Equal(("MACHINE", 5), (p.Context, p.ContextState));
        // Three rejections follow: product state 5 against context state 1, a matching but non-5
        // state, and a non-empty Transforms list.
        Assert.Throws<InvalidOperationException>(() => Engine.CheckProductContext(new Product { State = 5 }, Reader(new Dictionary<string, string> { ["State"] = "1", ["Transforms"] = "" })));
        Assert.Throws<InvalidOperationException>(() => Engine.CheckProductContext(new Product { State = 3 }, Reader(new Dictionary<string, string> { ["State"] = "3", ["Transforms"] = "" })));
        Assert.Throws<InvalidOperationException>(() => Engine.CheckProductContext(new Product { State = 5 }, Reader(new Dictionary<string, string> { ["State"] = "5", ["Transforms"] = "a.mst" })));
    }

    [Fact]
    public void AdvertisedProductsNeedTheSealedIdentity()
    {
        // These are the recorded values of the old Central package. ReadAdvertised accepts an
        // advertised old product only when they match and the third callback returns true.
        var values = new Dictionary<string, string> { ["ProductName"] = "Selravan Portal Local Info Host", ["AssignmentType"] = "1", ["PackageCode"] = "{9996FE35-9982-49C8-A1A6-41D0415C18E2}", ["Version"] = "101711874" };
        Func<Product> advertised = () => new Product { Code = Engine.OldCode, State = 1, Context = "MACHINE", ContextState = 1 };
        var p = advertised();
        Engine.ReadAdvertised(p, Reader(values), () => true);
        // This Version value reads back as "6.16.2". Raising it by one, a callback returning
        // false, or an advertised NewCode product each makes the call throw.
        Assert.Equal(("6.16.2", "Central", true), (p.Version, p.Family, p.AdvertisedVerified));
        Assert.Throws<InvalidOperationException>(() => Engine.ReadAdvertised(advertised(), Reader(values), () => false));
        values["Version"] = "101711875";
        Assert.Throws<InvalidOperationException>(() => Engine.ReadAdvertised(advertised(), Reader(values), () => true));
        Assert.Throws<InvalidOperationException>(() => Engine.ReadAdvertised(new Product { Code = Engine.NewCode, State = 1, Context = "MACHINE", ContextState = 1 }, Reader(values), () => true));
    }

    [Fact]
    public void OnlyOneFullyInstalledProductIsActive()
    {
        var installed = new Product { Code = Engine.NewCode, State = 5 };
        var verified = new Product { Code = Engine.OldCode, State = 1, AdvertisedVerified = true };
        // An advertised product is left out even when verified. An empty input gives an empty
        // result rather than an error.
        Assert.Equal(new[] { installed }, Engine.InstalledProducts(new[] { installed, verified }));
        Assert.Empty(Engine.InstalledProducts(new Product[0]));
        // Two fully installed codes at once, an unverified advertised product, or a product
        // carrying an Error each throw.
        Assert.Throws<InvalidOperationException>(() => Engine.InstalledProducts(new[] { installed, new Product { Code = Engine.PreviousCode, State = 5 } }));
        Assert.Throws<InvalidOperationException>(() => Engine.InstalledProducts(new[] { new Product { State = 1 } }));
        Assert.Throws<InvalidOperationException>(() => Engine.InstalledProducts(new[] { new Product { State = 5, Error = "x" } }));
    }
}
