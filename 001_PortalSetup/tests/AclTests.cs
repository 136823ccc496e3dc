/*
 * Checks that AclChecks.Validate accepts an SDDL descriptor laid out like a Program Files folder.
 * It also checks that untrusted writers, untrusted owners, a missing DACL and unparsable text are
 * rejected. Each rejection is an InvalidOperationException, from which AclChecks.Find recovers the
 * error code, principal, path and stage.
 */
using System;
using PortalSetup;
using Xunit;

public class AclTests
{
    // A folder under Program Files as the installer leaves it. (Mono cannot parse the
    // TrustedInstaller SID, whose sub-authorities pass int.MaxValue, so Administrators owns it here.)
    const string ProgramFiles = "O:BAG:SYD:PAI(A;;FA;;;SY)(A;OICIIO;GA;;;SY)(A;;FA;;;BA)(A;OICIIO;GA;;;BA)(A;;0x1200a9;;;BU)(A;OICIIO;GXGR;;;BU)(A;OICIIO;GA;;;CO)";

    /// <summary>
    /// The default mask is the one the host-directory cases use, while registry cases pass their
    /// own. Any throw that is not an InvalidOperationException fails the test.
    /// </summary>
    static AclEvidence Fail(string sddl, int mask = 852310) =>
        AclChecks.Find(Assert.ThrowsAny<InvalidOperationException>(() => AclChecks.Validate(sddl, mask, @"C:\Program Files\SelravanPortalLocalInfo", "HOST_DIRECTORY")));

    [Fact]
    public void ProgramFilesStyleAclPassesAndInheritOnlyAcesAreIgnored()
    {
        AclChecks.Validate(ProgramFiles, 852310, @"C:\Program Files\SelravanPortalLocalInfo", "HOST_DIRECTORY");
        // Inherit-only ACEs (IO) are skipped even when they grant GA to Users, while a direct read
        // grant is accepted.
        AclChecks.Validate("O:SYD:(A;OICIIO;GA;;;BU)(A;;KR;;;BU)", 852006, @"HKLM\SOFTWARE", "NATIVE_REGISTRATION");
    }

    [Fact]
    public void WritersOwnersAndMissingDaclsFailWithEvidence()
    {
        // Adding one direct ACE for Users is enough to fail. The principal is reported as the
        // Users SID, and the stage comes back as it was passed in.
        var users = Fail(ProgramFiles + "(A;;0x1301bf;;;BU)");
        Assert.Equal(("ACL_UNTRUSTED_WRITE", "S-1-5-32-545", "HOST_DIRECTORY"), (users.ErrorCode, users.Principal, users.Stage));
        // Without IO, the same GA grant applies to the object itself and counts as a write.
        Assert.Equal("ACL_UNTRUSTED_WRITE", Fail("O:SYD:(A;OICI;GA;;;BU)").ErrorCode);
        Assert.Equal("ACL_UNTRUSTED_WRITE", Fail("O:SYD:(A;;GW;;;WD)", 852006).ErrorCode);
        var owner = Fail("O:BUD:(A;;FA;;;SY)");
        Assert.Equal(("ACL_OWNER_UNTRUSTED", "S-1-5-32-545"), (owner.ErrorCode, owner.Principal));
        // "O:SY" names an owner but has no D: part.
        Assert.Equal("ACL_DACL_MISSING", Fail("O:SY").ErrorCode);
        Assert.Equal("ACL_UNREADABLE", Fail("not sddl").ErrorCode);
    }

    [Fact]
    public void FindSeesThroughWrappingExceptions()
    {
        // The validator's exception passes through Engine.InventoryRead, yet Find still reaches
        // its evidence and the path given to Validate.
        var wrapped = Record.Exception(() => Engine.InventoryRead("HKLM/Registry64/Native", () => { AclChecks.Validate("O:BUD:(A;;FA;;;SY)", 852006, "key", "NATIVE_REGISTRATION"); return 0; }));
        Assert.Equal("key", AclChecks.Find(wrapped).Path);
        // Find returns null when no exception in the chain carries evidence.
        Assert.Null(AclChecks.Find(new InvalidOperationException("x", new UnauthorizedAccessException())));
    }
}
