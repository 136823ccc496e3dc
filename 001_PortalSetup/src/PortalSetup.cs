/*
 * Plain data types passed between the installer's inspection, elevation and reporting steps, with
 * no behavior of their own. They cover payload catalogs, installed product records, host and
 * browser inspection results, the reply relayed from the elevated process, and the outcome and
 * receipt of an install. Several types preset fields so that an object that is never filled in
 * still reads as unverified or as needing IT.
 */
using System.Collections.Generic;

namespace PortalSetup
{
    /// <summary>
    /// Pairs a payload's path with its SHA-256 digest held as a string.
    /// </summary>
    public sealed class Payload { public string path; public string sha256; }
    /// <summary>
    /// Groups payloads into three sets: current, previous and old.
    /// </summary>
    public sealed class Catalog { public Payload[] current; public Payload[] previous; public Payload[] old; }
    public sealed class Product
    {
        /// <summary>
        /// Cache and CacheHash sit next to each other, and Error holds any message recorded for
        /// this product.
        /// </summary>
        public string Code, Name, Version, Family, Cache, CacheHash, Error, Context, PackageCode;
        public string AssignmentType, IdentityEvidence, Transforms;
        /// <summary>
        /// AdvertisedVerified is a plain flag; it defaults to false until something sets it.
        /// </summary>
        public int State, ContextState; public bool AdvertisedVerified;
    }
    public sealed class InspectionError
    {
        /// <summary>
        /// NativeCode is nullable, so an error with no Win32 code differs from code 0.
        /// </summary>
        public string Stage, Kind, Message, ExceptionType, HResult, Context;
        public int? NativeCode;
    }
    public sealed class HostState
    {
        /// <summary>
        /// The defaults describe an unhealthy host needing IT, at stage START with status
        /// NOT_VERIFIED, so an unfinished inspection never reads as healthy.
        /// </summary>
        public bool Healthy; public string Plan = "NeedsIT"; public string Version = "未確認"; public string Family = "未確認";
        public string Native = "尚未檢查"; public string Stage = "START"; public string Status = "NOT_VERIFIED";
        /// <summary>
        /// The lists start empty, not null, so callers can add to them and enumerate them without
        /// null checks.
        /// </summary>
        public List<Product> Products = new List<Product>(); public List<string> Problems = new List<string>();
        public List<InspectionError> Errors = new List<InspectionError>(); public AclEvidence AclFailure;
    }
    public sealed class BrowserState
    {
        public string Name, Vendor, Error; public bool Installed, FilesPresent, ExactForce, RelevantPolicy;
        /// <summary>
        /// Extension and Plan default to unconfirmed and needs-IT text; PolicyStatus stays
        /// NOT_CHECKED until policies are read.
        /// </summary>
        public bool Conflict, UserHiveLoaded; public string Extension = "未確認"; public string Plan = "需要 IT 核對";
        public string PolicyStatus = "NOT_CHECKED"; public List<string> Evidence = new List<string>();
        public List<PolicyDatum> Policies = new List<PolicyDatum>();
    }
    /// <summary>
    /// Windows Installer's product states, as MsiQueryProductState returns them.
    /// </summary>
    public static class INSTALLSTATE { public const int ADVERTISED = 1, DEFAULT = 5; }
    /// <summary>
    /// One policy registry value: Scope is Machine or User, View Registry64 or Registry32, Kind the
    /// policy and Name the value's name.
    /// </summary>
    public sealed class PolicyDatum { public string Scope, View, Kind, Name, Value; }
    /// <summary>
    /// Status and Message for one browser, named by Browser.
    /// </summary>
    public sealed class BrowserAction { public string Browser, Status, Message; }
    /// <summary>
    /// The rule an ACL broke, for the target and stage that were checked.
    /// </summary>
    public sealed class AclEvidence { public string Stage, Path, Sddl, Principal, Rights, ErrorCode; }
    /// <summary>
    /// Protocol and InstallerVersion carry the values ValidateReply requires.
    /// </summary>
    public sealed class RelayReply
    {
        public int Protocol = 1; public string InstallerVersion = Engine.Version;
        public string Nonce, OriginalSid, Stage, TargetPath, Title, Message, Summary, HostText, BrowserText, ErrorCode;
        /// <summary>
        /// MsiStarted is null when it is unknown whether MSI ran, which Readable prints as UNKNOWN.
        /// ChildExitCode stays null unless Run saw the child exit.
        /// </summary>
        public int SenderPid; public bool? MsiStarted; public int? ChildExitCode;
        public ExecutionEvidence Execution; public AclEvidence Acl;
    }
    public sealed class Outcome
    {
        public string Status, Message, Transaction, Plan;
        /// <summary>
        /// Before and After hold the host state from either side of the install.
        /// </summary>
        public int? ExitCode; public HostState Before, After;
        public bool RebootRequired, MsiInvoked; public string Error;
        /// <summary>
        /// Sources starts as an empty list rather than null.
        /// </summary>
        public List<SourceEvidence> Sources = new List<SourceEvidence>();
        public MsiLogEvidence LogReview; public AclEvidence AclFailure; public ExecutionEvidence Execution;
    }
    public sealed class Receipt
    {
        /// <summary>
        /// Only Version is preset, from Engine.Version; every other string starts null.
        /// </summary>
        public string Version = Engine.Version, Machine, CallerSid, Phase, Plan, OldRootAcl;
        public HostState Before; public string[] BackupFiles; public int? ExitCode;
        public bool MsiInvoked; public string MsiLog, ArgumentLine;
        public PendingReport Pending; public MsiLogEvidence LogReview; public AclEvidence AclFailure; public ExecutionEvidence Execution;
        /// <summary>
        /// Both ACL maps start empty and are keyed by string.
        /// </summary>
        public Dictionary<string, string> FileAcls = new Dictionary<string, string>();
        public Dictionary<string, string> NativeAcls = new Dictionary<string, string>();
        public List<SourceEvidence> Sources = new List<SourceEvidence>();
    }
}
