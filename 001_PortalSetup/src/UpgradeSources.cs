/*
 * Gives each older machine-wide product a verified local copy of its MSI and registers it as that
 * product's Windows Installer source, so the product can be removed during an upgrade. Prepare
 * picks targets with Targets and records each product's original source metadata through
 * IInstallerSources. It then writes the embedded package into a protected per-product folder and
 * validates it. A second pass registers that folder as a network source and as the last-used
 * source, then reads the values back. WindowsInstallerSources wraps msi.dll and appends each call
 * to one Calls list that evidence entries can share. RequireReady re-checks entries before use,
 * and AnalyzeLog scans an MSI log for rollback errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ComponentModel;
using System.Linq;
namespace PortalSetup {
    /// <summary>
    /// Status moves from READING_SOURCE_METADATA to VERIFIED_LOCAL_SOURCE, REGISTERING and READY,
    /// or to BLOCKED with Error holding the full exception text. ApiCalls may be the same list
    /// object as WindowsInstallerSources.Calls, so every entry then shows the whole shared call
    /// log.
    /// </summary>
    public sealed class SourceEvidence { public string ProductCode; public string Version; public string PackageName; public string OriginalLastUsedSource; public string OriginalLastUsedType; public string Directory; public string File; public string Sha256; public string Status; public string Error; public string[] OriginalNetworkSources; public string[] OriginalUrlSources; public List<SourceApiCall> ApiCalls = new List<SourceApiCall>(); }
    /// <summary>
    /// Status stays NOT_READ until AnalyzeLog replaces it. WarningLines holds the context lines
    /// gathered around each rollback error.
    /// </summary>
    public sealed class MsiLogEvidence { public string Status = "NOT_READ"; public string Error; public bool RollbackWarning; public List<string> WarningLines = new List<string>(); }
    /// <summary>
    /// Nullable fields stay null where they do not apply: Index is set only for enumeration and add
    /// calls, CapacityIn and CountOut only for buffered reads, and Result only after the native
    /// call returns.
    /// </summary>
    public sealed class SourceApiCall { public string Operation; public string ProductCode; public string UserSidKind = "NULL_POINTER"; public string UserSid; public string Property; public string Source; public uint Context; public uint Options; public uint? Index; public uint? CapacityIn; public uint? CountOut; public uint? Result; public int ThreadId; }
    internal sealed class WindowsInstallerSources : IInstallerSources {
        /// <summary>
        /// These are the Windows Installer constants for the machine install context, product-code
        /// lookup, and network and URL source types. Every call here uses the machine context.
        /// </summary>
        internal const uint Machine = 4;
        internal const uint Product = 0;
        internal const uint Network = 1;
        internal const uint Url = 2;
        /// <summary>
        /// Every attempt, including each buffer-growth retry, is appended here, so the list grows
        /// for the life of the instance.
        /// </summary>
        internal readonly List<SourceApiCall> Calls = new List<SourceApiCall>();
        /// <summary>
        /// Lets Read run one buffer-growth loop for either native read. On entry count is the
        /// buffer capacity, and on return it is the length written or needed.
        /// </summary>
        internal delegate uint ReadCall(SourceApiCall call, StringBuilder buffer, ref uint count);
        [DllImport("msi.dll", EntryPoint = "MsiSourceListGetInfoW", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern uint MsiSourceListGetInfo(string code, string sid, uint context, uint options, string property, [Out] StringBuilder value, ref uint count);
        [DllImport("msi.dll", EntryPoint = "MsiSourceListEnumSourcesW", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern uint MsiSourceListEnumSources(string code, string sid, uint context, uint options, uint index, [Out] StringBuilder value, ref uint count);
        [DllImport("msi.dll", EntryPoint = "MsiSourceListAddSourceExW", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern uint MsiSourceListAddSourceEx(string code, string sid, uint context, uint options, string source, uint index);
        [DllImport("msi.dll", EntryPoint = "MsiSourceListSetInfoW", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern uint MsiSourceListSetInfo(string code, string sid, uint context, uint options, string property, string value);
        /// <summary>
        /// Builds a fresh record for one native call. Read uses the caller's request only as a
        /// template and copies its fields into a new record for each attempt.
        /// </summary>
        internal static SourceApiCall Request(string operation, string code, uint options, uint? index = null, string property = null, string source = null) {
            // P/Invoke null 對應 MSI 公開 API 的 szUserSid 無效指標；這不是「沒有使用者 SID 參數」。
            return new SourceApiCall { Operation = operation, ProductCode = code, UserSid = null, Context = Machine, Options = options, Index = index, Property = property, Source = source, ThreadId = Thread.CurrentThread.ManagedThreadId };
        }
        /// <summary>
        /// Any nonzero code throws a Win32Exception whose message repeats the recorded parameters,
        /// including capacity and returned count when they are known.
        /// </summary>
        private static void Check(uint rc, SourceApiCall call) { if (rc != 0) throw new Win32Exception(unchecked((int)rc), "Windows Installer source API=" + call.Operation + "；ProductCode=" + call.ProductCode + "；szUserSid=NULL_POINTER（非空字串）;Context=MACHINE(4);dwOptions=" + call.Options + ";dwIndex=" + call.Index + ";Property=" + call.Property + ";Capacity=" + call.CapacityIn + ";CountOut=" + call.CountOut + ";Win32=" + rc); }
        /// <summary>
        /// Returns the string, or null at end of list when enumerating. Example: starting at 256, a
        /// 234 (more data) reply with count 300 gives max(301, 512) = 512 and a retry. A 259 (no
        /// more items) reply ends an enumeration, but in a plain get it falls through to Check and
        /// throws.
        /// </summary>
        internal string Read(SourceApiCall request, ReadCall invoke, bool enumeration, int initialCapacity = 256) {
            int capacity = initialCapacity;
            for (int attempt = 0; attempt < 8; attempt++) {
                SourceApiCall call = Request(request.Operation, request.ProductCode, request.Options, request.Index, request.Property);
                call.CapacityIn = unchecked((uint)capacity);
                Calls.Add(call);
                StringBuilder value = new StringBuilder(capacity);
                uint count = unchecked((uint)capacity);
                uint rc = invoke(call, value, ref count);
                call.Result = rc; call.CountOut = count;
                if (rc == 259u) { if (enumeration) return null; }
                // Require stops any request of a million or more characters before capacity is
                // doubled again. The checked conversion also throws rather than wrapping.
                if (rc == 234u) { Engine.Require(count < 1048576, "Source API buffer exceeds safety bound"); capacity = checked((int)Math.Max(count + 1, (uint)capacity * 2)); continue; }
                Check(rc, call); return value.ToString();
            }
            // Reached only after eight consecutive more-data replies.
            throw new IOException("Source API buffer changed repeatedly; stopped before MSI: " + request.ProductCode);
        }
        /// <summary>
        /// Uses product-code options and is not an enumeration, so a missing property throws
        /// instead of returning null.
        /// </summary>
        public string Get(string code, string property) { SourceApiCall request = Request("MsiSourceListGetInfoW", code, Product, null, property); return Read(request, delegate(SourceApiCall call, StringBuilder buffer, ref uint count) { return MsiSourceListGetInfo(call.ProductCode, call.UserSid, call.Context, call.Options, call.Property, buffer, ref count); }, false); }
        public string[] Enumerate(string code) { return EnumerateType(code, Network); }
        /// <summary>
        /// Reads one source per index, counting up from 0 until the end-of-list reply. The type
        /// must be exactly network or URL.
        /// </summary>
        internal string[] EnumerateType(string code, uint sourceType, int initialCapacity = 256) { Engine.Require(sourceType == Network || sourceType == Url, "Enum requires exactly NETWORK or URL"); List<string> values = new List<string>(); uint index = 0; while (true) { SourceApiCall request = Request("MsiSourceListEnumSourcesW", code, sourceType, index); string value = Read(request, delegate(SourceApiCall call, StringBuilder buffer, ref uint count) { return MsiSourceListEnumSources(call.ProductCode, call.UserSid, call.Context, call.Options, call.Index.Value, buffer, ref count); }, true, initialCapacity); if (value == null) return values.ToArray(); values.Add(value); index++; } }
        /// <summary>
        /// Registers the directory as a network source at index 1, the front of the network list.
        /// The record has no capacity fields because nothing is read back.
        /// </summary>
        public void Add(string code, string directory) { SourceApiCall call = Request("MsiSourceListAddSourceExW", code, Network, 1, null, directory); Calls.Add(call); uint rc = MsiSourceListAddSourceEx(call.ProductCode, call.UserSid, call.Context, call.Options, call.Source, call.Index.Value); call.Result = rc; Check(rc, call); }
        /// <summary>
        /// Sets LastUsedSource under the network source type. Prepare then expects LastUsedType to
        /// read back as "n".
        /// </summary>
        public void Prefer(string code, string directory) { SourceApiCall call = Request("MsiSourceListSetInfoW", code, Network, null, "LastUsedSource", directory); Calls.Add(call); uint rc = MsiSourceListSetInfo(call.ProductCode, call.UserSid, call.Context, call.Options, call.Property, call.Source); call.Result = rc; Check(rc, call); }
    }
    internal static class UpgradeSources {
        /// <summary>
        /// Requires a complete inventory. It selects Central products below version 6.16.4 and
        /// throws rather than skipping when any of them is not a machine-context, consistently
        /// installed (or verified advertised) product with one of the two known codes. A malformed
        /// version string makes new Version throw.
        /// </summary>
        internal static Product[] Targets(HostState state) { Engine.Require(state.Problems.Count==0,"來源檢查前產品盤點必須完整"); Product[] list=state.Products.Where(p=>p.Family=="Central"&&new Version(p.Version)<new Version(6,16,4)).ToArray(); foreach(Product x in list) Engine.Require(x.Context=="MACHINE" && x.ContextState==x.State && (x.State==INSTALLSTATE.DEFAULT || (x.State==INSTALLSTATE.ADVERTISED && x.AdvertisedVerified)) && (x.Code.Equals(Engine.OldCode,StringComparison.OrdinalIgnoreCase) || x.Code.Equals(Engine.PreviousCode,StringComparison.OrdinalIgnoreCase)),"不支援的移除目標／情境："+x.Code); return list;}
        /// <summary>
        /// Sorts the per-product keys case-insensitively, so the result does not depend on
        /// inventory order. An empty inventory yields an empty string.
        /// </summary>
        internal static string Fingerprint(HostState s) { return String.Join("|", s.Products.Select(p=>p.Code+":"+p.State+":"+p.ContextState+":"+p.Version+":"+p.CacheHash+":"+p.PackageCode).OrderBy(x=>x,StringComparer.OrdinalIgnoreCase)); }
        /// <summary>
        /// Accepts only a bare .msi file name and returns it unchanged. For example, "sub\a.msi"
        /// fails because GetFileName returns "a.msi".
        /// </summary>
        internal static string PackageFile(string name) { Engine.Require(!String.IsNullOrWhiteSpace(name)&&name==Path.GetFileName(name)&&name.IndexOfAny(Path.GetInvalidFileNameChars())<0&&name.EndsWith(".msi",StringComparison.OrdinalIgnoreCase),"來源 PackageName 非安全 MSI 檔名："+name); return name; }
        /// <summary>
        /// Checks links and ACLs, then product-specific MSI contents, and compares the hash last.
        /// The hash is therefore checked after every other check has passed. An unknown product
        /// code throws.
        /// </summary>
        internal static void Validate(SourceEvidence e) { Engine.NoLinks(e.Directory); Engine.NoLinks(e.File); Engine.SafeSddl(Directory.GetAccessControl(e.Directory).GetSecurityDescriptorSddlForm(AccessControlSections.Access|AccessControlSections.Owner|AccessControlSections.Group),852310,e.Directory,"UPGRADE_SOURCE_DIRECTORY"); Engine.SafeSddl(Engine.FileAcl(e.File),852310,e.File,"UPGRADE_SOURCE_MSI"); if(e.ProductCode.Equals(Engine.OldCode,StringComparison.OrdinalIgnoreCase)) Engine.ValidateMsi(e.File,false); else if(e.ProductCode.Equals(Engine.PreviousCode,StringComparison.OrdinalIgnoreCase)) Engine.ValidatePrevious(e.File); else throw new InvalidOperationException("未知來源產品："+e.ProductCode); Engine.Require(Engine.HashFile(e.File)==e.Sha256,"來源檔案在核對後變更："+e.ProductCode); }
        /// <summary>
        /// Makes the built-in Administrators SID the file's owner only while the entry is still
        /// READING_SOURCE_METADATA. During registration (REGISTERING) it only validates.
        /// </summary>
        internal static void SealAndValidate(SourceEvidence e) { if (e.Status == "READING_SOURCE_METADATA") { FileSecurity fileAcl = File.GetAccessControl(e.File); fileAcl.SetOwner(new SecurityIdentifier("S-1-5-32-544")); File.SetAccessControl(e.File, fileAcl); } Validate(e); }
        /// <summary>
        /// The first pass adds each entry before any read, so a failure is still recorded.
        /// CreateNew makes an existing file fail rather than be overwritten, and Flush(true) writes
        /// the data to disk before validation. URL sources and the call log are captured only from
        /// WindowsInstallerSources. The second pass walks every entry in evidence, not just this
        /// call's targets, and requires the readback to match. Any failure marks the entry BLOCKED,
        /// checkpoints and rethrows, which stops the remaining entries.
        /// </summary>
        internal static void Prepare(string folder, HostState state, List<SourceEvidence> evidence, IInstallerSources api, Action<string> checkpoint, Action<string> protect, Action<SourceEvidence> validate) { Product[] targets=Targets(state); Engine.Require(targets.Length>0||state.Plan=="Install","升級沒有可核對的移除目標"); string root=Path.Combine(folder,"VerifiedUpgradeSources"); if(targets.Length>0) protect(root); foreach(Product product in targets){ SourceEvidence e=new SourceEvidence{ProductCode=product.Code,Version=product.Version,Status="READING_SOURCE_METADATA"}; WindowsInstallerSources apiTrace=api as WindowsInstallerSources; if(apiTrace!=null) e.ApiCalls=apiTrace.Calls; evidence.Add(e); checkpoint("SOURCE_METADATA"); try{ e.PackageName=PackageFile(api.Get(product.Code,"PackageName")); e.OriginalLastUsedSource=api.Get(product.Code,"LastUsedSource"); e.OriginalLastUsedType=api.Get(product.Code,"LastUsedType"); e.OriginalNetworkSources=api.Enumerate(product.Code); if(apiTrace!=null) e.OriginalUrlSources=apiTrace.EnumerateType(product.Code,WindowsInstallerSources.Url); e.Directory=Path.Combine(root,product.Code.Trim('{','}'))+Path.DirectorySeparatorChar; protect(e.Directory); e.File=Path.Combine(e.Directory,e.PackageName); byte[] data=Engine.Resource(product.Code.Equals(Engine.OldCode,StringComparison.OrdinalIgnoreCase)?"HostOld.msi":"HostPrevious.msi"); e.Sha256=product.Code.Equals(Engine.OldCode,StringComparison.OrdinalIgnoreCase)?Engine.OldHash:Engine.PreviousHash; Engine.Require(Engine.Hash(data)==e.Sha256,"內嵌舊來源雜湊不符"); using(FileStream f=new FileStream(e.File,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { f.Write(data,0,data.Length); f.Flush(true);} validate(e); e.Status="VERIFIED_LOCAL_SOURCE"; checkpoint("SOURCE_FILE_VERIFIED"); } catch(Exception ex) { e.Status="BLOCKED"; e.Error=ex.ToString(); checkpoint("SOURCE_BLOCKED"); throw; } } foreach(SourceEvidence e in evidence) { try{ e.Status="REGISTERING"; checkpoint("SOURCE_REGISTERING"); api.Add(e.ProductCode,e.Directory); api.Prefer(e.ProductCode,e.Directory); Engine.Require(api.Get(e.ProductCode,"PackageName")==e.PackageName && SameDirectory(api.Get(e.ProductCode,"LastUsedSource"),e.Directory) && api.Get(e.ProductCode,"LastUsedType")=="n" && api.Enumerate(e.ProductCode).Any(x=>SameDirectory(x,e.Directory)),"Installer 來源註冊讀回不符："+e.ProductCode); validate(e); e.Status="READY"; checkpoint("SOURCE_REGISTERED"); }catch(Exception ex){ e.Status="BLOCKED";e.Error=ex.ToString();checkpoint("SOURCE_BLOCKED");throw;}}}
        /// <summary>
        /// Compares paths after trimming trailing slashes, ignoring case, so "C:\X\" equals "c:\x".
        /// </summary>
        private static bool SameDirectory(string a,string b) { return string.Equals(a.TrimEnd('\\','/'),b.TrimEnd('\\','/'),StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Re-runs Validate on each entry to catch changes since preparation. The first entry not
        /// marked READY throws.
        /// </summary>
        internal static void RequireReady(IEnumerable<SourceEvidence> entries) { foreach(SourceEvidence e in entries) { Engine.Require(e.Status=="READY","舊產品來源尚未就緒："+e.ProductCode); Validate(e); } }
        internal static MsiLogEvidence AnalyzeLog(string path) { MsiLogEvidence result=new MsiLogEvidence(); try { Queue<string> before=new Queue<string>(); int after=0; foreach(string raw in File.ReadLines(path)) { string line=raw.Length>1000?raw.Substring(0,1000):raw; if(line.IndexOf("Error in rollback",StringComparison.OrdinalIgnoreCase)>=0){result.RollbackWarning=true;result.WarningLines.AddRange(before);result.WarningLines.Add(line);after=3;} else if(after>0){result.WarningLines.Add(line);after--;} before.Enqueue(line);if(before.Count>6)before.Dequeue(); } result.Status=result.RollbackWarning?"ROLLBACK_WARNING_REQUIRES_REVIEW":"READ_NO_ROLLBACK_WARNING";}catch(Exception ex){result.Status="LOG_UNREADABLE";result.Error=ex.Message;} return result; }
    }
    /// <summary>
    /// Prepare needs only these four operations, but it records URL sources and the call log only
    /// when the implementation is WindowsInstallerSources.
    /// </summary>
    internal interface IInstallerSources { string Get(string code,string property); string[] Enumerate(string code); void Add(string code,string directory); void Prefer(string code,string directory); }
}
