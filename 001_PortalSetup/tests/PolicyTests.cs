/*
 * Checks how PolicyCheck.Classify turns policy rows into a PolicyStatus. MATCHING means this
 * tool's exact forced install; MISSING means there is none. CONFLICT covers blocks or a competing
 * entry. UNKNOWN_REVIEW covers settings it cannot judge, and READ_ERROR covers unreadable settings
 * or a recorded read error.
 */
using System;
using PortalSetup;
using Xunit;

public class PolicyTests
{
    /// <summary>
    /// Every row uses the 64-bit view and value name "1"; only Scope, Kind and Value vary.
    /// </summary>
    static BrowserState Browser(params (string Scope, string Kind, string Value)[] rows)
    {
        var s = new BrowserState { Name = "Google Chrome", Installed = true, FilesPresent = true };
        foreach (var r in rows) s.Policies.Add(new PolicyDatum { Scope = r.Scope, View = "Registry64", Kind = r.Kind, Name = "1", Value = r.Value });
        PolicyCheck.Classify(s);
        return s;
    }

    const string Force = "ExtensionInstallForcelist";

    [Fact]
    public void TheRequestTheInstallerWritesReadsBackAsMatching()
    {
        // This is the Id;Update string AddLocalRequests writes, so a successful write reads back
        // as MATCHING.
        var s = Browser(("Machine", Force, Engine.Id + ";" + Engine.Update));
        Assert.Equal(("MATCHING", true, false), (s.PolicyStatus, s.ExactForce, s.Conflict));
    }

    [Fact]
    public void PoliciesAreClassified()
    {
        Assert.Equal("MISSING", Browser().PolicyStatus);
        // The same id with a different update URL is a conflict, not a match.
        Assert.Equal("CONFLICT", Browser(("Machine", Force, Engine.Id + ";https://store.example/update.xml")).PolicyStatus);
        Assert.Equal("CONFLICT", Browser(("Machine", "ExtensionInstallBlocklist", "*")).PolicyStatus);
        // An allowlist entry lifts the wildcard block and leaves MISSING. A user-scope forced
        // install of this tool also wins over a machine wildcard block.
        Assert.Equal("MISSING", Browser(("Machine", "ExtensionInstallBlocklist", "*"), ("Machine", "ExtensionInstallAllowlist", Engine.Id)).PolicyStatus);
        Assert.Equal("MATCHING", Browser(("Machine", "ExtensionInstallBlocklist", "*"), ("User", Force, Engine.Id + ";" + Engine.Update)).PolicyStatus);
        Assert.Equal("CONFLICT", Browser(("Machine", "NativeMessagingBlocklist", "*")).PolicyStatus);
        // A cloud enrollment token makes even an exact match need review, while the override value
        // "0" does not.
        Assert.Equal("UNKNOWN_REVIEW", Browser(("Machine", Force, Engine.Id + ";" + Engine.Update), ("User", "CloudManagementEnrollmentToken", "token")).PolicyStatus);
        Assert.Equal("MATCHING", Browser(("Machine", Force, Engine.Id + ";" + Engine.Update), ("Machine", "CloudPolicyOverridesPlatformPolicy", "0")).PolicyStatus);
        // The expanded registry form names the id, but its contents are not read, so it needs
        // review.
        Assert.Equal("UNKNOWN_REVIEW", Browser(("Machine", "ExpandedExtensionSettings", Engine.Id)).PolicyStatus);
    }

    [Fact]
    public void MachinePolicyHidesTheUserGroup()
    {
        // Any machine forced-install list hides the user one. Another extension at machine scope
        // leaves this tool MISSING, even though the user list holds the exact entry.
        Assert.Equal("MISSING", Browser(("Machine", Force, "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa;https://clients2.google.com/service/update2/crx"), ("User", Force, Engine.Id + ";" + Engine.Update)).PolicyStatus);
        Assert.Equal("MATCHING", Browser(("User", Force, Engine.Id + ";" + Engine.Update)).PolicyStatus);
    }

    [Fact]
    public void ExtensionSettingsAreReadAsJson()
    {
        const string Settings = "ExtensionSettings";
        // ExtensionSettings text that is not JSON, or JSON that is not an object, gives
        // READ_ERROR.
        Assert.Equal("READ_ERROR", Browser(("Machine", Settings, "{not json")).PolicyStatus);
        Assert.Equal("READ_ERROR", Browser(("Machine", Settings, "[]")).PolicyStatus);
        Assert.Equal("MATCHING", Browser(("Machine", Settings, "{\"" + Engine.Id + "\":{\"installation_mode\":\"force_installed\",\"update_url\":\"" + Engine.Update + "\"}}")).PolicyStatus);
        Assert.Equal("CONFLICT", Browser(("Machine", Settings, "{\"*\":{\"installation_mode\":\"blocked\"}}")).PolicyStatus);
        // A comma-separated key that contains the id applies to it, so blocking nativeMessaging
        // there is a conflict.
        Assert.Equal("CONFLICT", Browser(("Machine", Settings, "{\"x, " + Engine.Id + "\":{\"blocked_permissions\":[\"nativeMessaging\"]}}")).PolicyStatus);
        // A minimum version requirement is a conflict, while an unrecognised setting for the id
        // needs review.
        Assert.Equal("CONFLICT", Browser(("Machine", Settings, "{\"" + Engine.Id + "\":{\"minimum_version_required\":\"6.17\"}}")).PolicyStatus);
        Assert.Equal("UNKNOWN_REVIEW", Browser(("Machine", Settings, "{\"" + Engine.Id + "\":{\"file_url_navigation_allowed\":true}}")).PolicyStatus);
        // A recorded Error gives READ_ERROR even with no rows and no install flags.
        var error = new BrowserState { Error = "原使用者登錄未載入" }; PolicyCheck.Classify(error);
        Assert.Equal("READ_ERROR", error.PolicyStatus);
    }
}
