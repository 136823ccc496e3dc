/*
 * Reads the pending file-rename registry values under Session Manager, splits them into
 * source/destination pairs and decides for each pair whether it must hold back a Host install.
 * Read parses each entry with Parse, then runs Assess with ReadPatch and ReadEdgeUpdater passed in
 * as callbacks; any exception inside Assess turns that pair into a blocking READ_ERROR. Finish
 * then builds the Blocks text and Status, and RequireReady passes the result to Engine.Require.
 * Every pair starts as blocking, and Assess clears BlocksHost on only three paths, each backed by
 * positive evidence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PortalSetup
{
    /// <summary>
    /// Filled by ReadPatch. When Error is set, the other fields hold only what was read before the
    /// failure. TargetProductCodes starts empty, so Assess can test Length without a null check.
    /// </summary>
    public sealed class PatchEvidence
    {
        public string Path;
        public string Hash;
        public string Title;
        public string Template;
        public string[] TargetProductCodes = new string[0];
        public string Error;
        public bool Exists;
        public bool ReadOnly = true;
    }

    /// <summary>
    /// Candidate is the full path. Normalized is copied from it only when PrefixSemanticsVerified,
    /// so a "*1" entry keeps a Candidate but leaves Normalized null.
    /// </summary>
    public sealed class PendingPath
    {
        public string Raw;
        public string Candidate;
        public string Normalized;
        public string Prefix = "NONE";
        public bool PrefixSemanticsVerified = true;
        public string Error;
    }

    /// <summary>
    /// Index is the pair number within its registry value, not the array position. Destination is
    /// null when the value has an odd item count and this is the last item.
    /// </summary>
    public sealed class PendingPair
    {
        public string ValueName;
        public int Index;
        public PendingPath Source;
        public PendingPath Destination;
        public bool BlocksHost = true;
        public string Relation = "UNKNOWN";
        public string Reason;
        public PatchEvidence Patch;
        public string EdgeUpdaterVersion;
    }

    public sealed class PendingReport
    {
        public string Status = "UNKNOWN";
        public List<PendingPair> Pairs = new List<PendingPair>();
        public string[] Blocks = new string[0];
        public bool RegistryModified;
        public string Error;
    }

    public static class PendingCheck
    {
        /// <summary>
        /// Braced uppercase ProductCode strings. PatchTargetsHost compares a patch's normalized
        /// targets against these, ignoring case.
        /// </summary>
        static readonly string[] LocalCodes = { "{84C93162-E5B0-4023-9387-41322319BBDA}", "{5AA33566-1BE0-43C3-BF80-8B1327C67D83}", "{0C08A495-D7E2-422D-A3F7-B6C1EED3030F}", "{C07D4B07-CDBF-48EE-914D-C4679A6E5592}", "{93D5ED5D-441B-4745-B5A1-BE73DC239E4C}", "{B404EAD7-5567-4C6C-95A3-8284D2AA00DA}", "{A07FF42C-C9CC-41FC-BF88-DC9A4745CD4E}", "{AB647C20-90B0-4CA9-A62A-313D764DFA78}", "{3D7DBD46-6A9F-4D92-AC8E-0BED52CFECA2}" };
        /// <summary>
        /// Example: "!\??\C:\Temp\a.txt" gives Prefix REPLACE and Candidate/Normalized
        /// "C:\Temp\a.txt". For "!*1\??\C:\x", Prefix ends as "*1" with unverified semantics. An
        /// empty raw value means a delete target and returns with no Error.
        /// </summary>
        public static PendingPath Parse(string raw)
        {
            var p = new PendingPath { Raw = raw };
            if (string.IsNullOrEmpty(raw)) { p.Normalized = ""; p.Candidate = ""; return p; }
            string x = raw;
            if (x.StartsWith("!")) { p.Prefix = "REPLACE"; x = x.Substring(1); }
            if (x.StartsWith("*1\\??\\", StringComparison.Ordinal)) { p.Prefix = "*1"; p.PrefixSemanticsVerified = false; x = x.Substring(6); }
            else if (x.StartsWith("\\??\\") || x.StartsWith("\\\\?\\")) x = x.Substring(4);
            // Accepts only drive-letter absolute paths with no wildcard, no NUL and no colon after
            // the drive, so UNC, device and relative forms all end with Error set.
            if (!Regex.IsMatch(x, @"^[A-Za-z]:\\") || x.IndexOfAny(new[] { '*', '?', '\0' }) >= 0 || x.Substring(2).Contains(":")) { p.Error = "無法取得明確的本機絕對路徑"; return p; }
            // GetFullPath would silently collapse "." and "..", so they are rejected here to keep
            // the checked path identical to the written one.
            if (x.Split('\\').Any(part => part == "." || part == "..")) { p.Error = "路徑含相對段落，不推定歸屬"; return p; }
            // The TrimEnd turns "C:\" into "C:"; Within adds the separator back when comparing
            // roots.
            try { p.Candidate = Path.GetFullPath(x).TrimEnd('\\'); if (p.PrefixSemanticsVerified) p.Normalized = p.Candidate; } catch (Exception e) { p.Error = e.Message; }
            return p;
        }
        /// <summary>
        /// Example: "C:\App\Host\x.dll" is within "C:\App\Host", but "C:\App\HostOld" is not,
        /// because the root is given a trailing backslash before the prefix test.
        /// </summary>
        static bool Within(string p, string root) { return p.Equals(root, StringComparison.OrdinalIgnoreCase) || p.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Checks containment in both directions, so an operation on a parent such as "C:\App" also
        /// counts against "C:\App\Host".
        /// </summary>
        static bool Overlaps(string p, string root) { return Within(p, root) || Within(root, p); }
        public static bool PatchTargetsHost(PatchEvidence patch) { return patch.TargetProductCodes.Any(c => LocalCodes.Contains(c, StringComparer.OrdinalIgnoreCase)); }
        /// <summary>
        /// The checks run in a fixed order: Host/store paths, component name, runtime file names,
        /// system directories, prefix, installer cache, updater folder, then the default. Every
        /// early return keeps BlocksHost true.
        /// </summary>
        public static void Assess(PendingPair row, Func<string, PatchEvidence> patchReader, Func<string, string> updaterReader)
        {
            row.BlocksHost = true;
            // The destination Candidate is allowed to be empty because an empty destination means
            // deletion. Only the source must resolve.
            if (row.Source == null || row.Destination == null || string.IsNullOrEmpty(row.Source.Candidate) || row.Source.Error != null || row.Destination.Error != null) { row.Reason = "配對或路徑未能完整讀取；不能排除安裝影響"; return; }
            var paths = new[] { row.Source.Candidate, row.Destination.Candidate }.Where(p => !string.IsNullOrEmpty(p)).ToArray();
            foreach (string p in paths)
            {
                // Any exception from Engine.NoLinks leaves Assess, and Read records the pair as
                // READ_ERROR.
                Engine.NoLinks(p);
                if (Overlaps(p, Engine.Host) || Overlaps(p, Engine.Store) || Overlaps(p, Engine.LegacyStore)) { row.Relation = "HOST_OR_TRANSACTION"; row.Reason = "涉及 Host（含 Native manifest）或本工具新／歷史安裝還原目錄"; return; }
                if (p.IndexOf("SelravanPortalLocalInfo", StringComparison.OrdinalIgnoreCase) >= 0) { row.Relation = "POSSIBLE_LOCALINFO_INPUT"; row.Reason = "路徑含 LocalInfo 元件名稱，須核對是否為安裝輸入"; return; }
                string sys = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // Matches by file name alone, in any directory.
                if (new[] { "msiexec.exe", "msi.dll", "msihnd.dll", "mscoree.dll", "clr.dll", "mscorlib.dll", "kernel32.dll", "kernelbase.dll", "ntdll.dll", "PortalLocalInfo.Host.exe", "PortalLocalInfo.Host.dll" }.Contains(Path.GetFileName(p), StringComparer.OrdinalIgnoreCase)) { row.Relation = "INSTALLER_OR_RUNTIME_FILE"; row.Reason = "涉及 Host 或 Windows Installer／.NET 依賴檔案名稱"; return; }
                // Framework64 is listed separately because Within does not treat "Framework64" as
                // inside "Framework".
                if (Overlaps(p, Path.Combine(sys, "System32")) || Overlaps(p, Path.Combine(sys, "SysWOW64"))
                    || Overlaps(p, Path.Combine(sys, "Microsoft.NET\\Framework64")) || Overlaps(p, Path.Combine(sys, "Microsoft.NET\\Framework"))) { row.Relation = "INSTALLER_OR_RUNTIME_DEPENDENCY"; row.Reason = "涉及 Windows Installer／.NET／系統執行依賴目錄"; return; }
            }
            // Destination cannot be null here, because the guard at the top already returned for
            // that case.
            bool delete = string.IsNullOrEmpty(row.Destination.Raw);
            // A rename with an unverified prefix stops here. A deletion with "*1" continues to the
            // evidence checks.
            if (!delete && (!row.Source.PrefixSemanticsVerified || !row.Destination.PrefixSemanticsVerified)) { row.Reason = "非空目的路徑與未知操作前綴並存，無法確認影響"; return; }
            string source = row.Source.Candidate;
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Installer");
            if (paths.Any(p => Overlaps(p, cache)))
            {
                // Only the deletion of a .msp file placed directly in the Installer folder is
                // examined further. Example: "C:\Windows\Installer\ab.msp" with an empty
                // destination goes on to ReadPatch, while a file in a subfolder of Installer stays
                // INSTALLER_CACHE_UNKNOWN.
                if (!delete || !string.Equals(Path.GetDirectoryName(source), cache, StringComparison.OrdinalIgnoreCase) || !source.EndsWith(".msp", StringComparison.OrdinalIgnoreCase)) { row.Relation = "INSTALLER_CACHE_UNKNOWN"; row.Reason = "涉及 Windows Installer 快取，未能確認為與 Host 無關的單一 MSP 配對"; return; }
                // ReadPatch reports failures through Error instead of throwing, so the next line
                // handles them.
                row.Patch = patchReader(source);
                if (row.Patch.Error != null || row.Patch.TargetProductCodes.Length == 0) { row.Relation = "MSP_TARGET_UNKNOWN"; row.Reason = "MSP 目標產品未核對：" + (row.Patch.Error ?? "缺少目標產品資料"); return; }
                if (PatchTargetsHost(row.Patch)) { row.Relation = "LOCALINFO_PATCH"; row.Reason = "MSP Template Summary 的目標 ProductCode 包含 LocalInfo 家族"; return; }
                row.Relation = "MSP_OTHER_TARGET_PRODUCTS"; row.BlocksHost = false; row.Reason = "唯讀 MSP Template Summary 的完整目標 ProductCode 不含任何已支援 LocalInfo 產品；保留 pending 與前綴未知狀態，不宣稱可刪除或維護已完成";
                return;
            }
            string updaterRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft\\EdgeUpdate");
            if (Within(source, updaterRoot) && delete && Regex.IsMatch(source.Substring(updaterRoot.Length), @"^\\\d+\.\d+\.\d+\.\d+$"))
            {
                row.EdgeUpdaterVersion = updaterReader(source);
                Version currentVersion, candidate;
                if (Version.TryParse(row.EdgeUpdaterVersion, out currentVersion) && Version.TryParse(Path.GetFileName(source), out candidate) && currentVersion > candidate)
                { row.Relation = "OLDER_EDGE_UPDATER_DIRECTORY"; row.BlocksHost = false; row.Reason = "已登錄的 Edge Updater 版本較新；來源僅指舊 Updater 版本目錄，與本次 Host／Native／安裝交易路徑沒有交集；不更動 pending"; return; }
                row.Relation = "EDGE_UPDATER_VERSION_UNKNOWN"; row.Reason = "路徑指向 Edge Updater，但未取得較新有效版本作為歸屬證據"; return;
            }
            // A "*1" deletion that passed every check still blocks, because no non-Host evidence
            // was found for it.
            if (!row.Source.PrefixSemanticsVerified || !row.Destination.PrefixSemanticsVerified) { row.Reason = "有候選路徑但缺少可核對的非 Host 歸屬證據；前綴未知不等於已證明衝突"; return; }
            row.Relation = "NO_DIRECT_HOST_DEPENDENCY_MATCH"; row.BlocksHost = false; row.Reason = "已解析絕對路徑，不涉及 Host、Native manifest、受控交易、Installer 快取或系統執行依賴；保留原待處理項目";
        }
        /// <summary>
        /// Hashes the file before and after reading the summary stream, so a change during the read
        /// sets Error. Any exception in the try block ends up in Error, and the finally block
        /// releases both COM objects.
        /// </summary>
        public static PatchEvidence ReadPatch(string path)
        {
            var e = new PatchEvidence { Path = path };
            dynamic installer = null, db = null;
            try
            {
                Engine.NoLinks(path); e.Exists = File.Exists(path); Engine.Require(e.Exists, "MSP 不存在，不能用不存在推定安全");
                Engine.SafeSddl(Engine.FileAcl(path), 852310, path, "PENDING_MSP");
                e.Hash = Engine.HashFile(path);
                installer = Activator.CreateInstance(Type.GetTypeFromProgID("WindowsInstaller.Installer"));
                // The Windows Installer SummaryInformation call with 0 opens the stream without
                // update access. Property 2 is the title and property 7 is the template, which for
                // a patch lists the target ProductCodes separated by semicolons.
                db = installer.SummaryInformation(path, 0);
                e.Title = (string)db.Property[2];
                e.Template = (string)db.Property[7];
                // Example: "{A};{B};" gives two entries, because empty pieces are dropped. Each
                // entry must then parse in the braced "B" format.
                string[] targetCodes = (e.Template ?? "").Split(';').Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
                Engine.Require(targetCodes.Length > 0 && targetCodes.Length <= 256, "MSP 目標清單缺少或超限");
                Guid parsedGuid;
                foreach (string code in targetCodes) Engine.Require(Guid.TryParseExact(code, "B", out parsedGuid), "MSP Template Summary 不是完整 ProductCode 清單");
                // Re-formats the codes as uppercase braced GUIDs so they compare directly with
                // LocalCodes.
                e.TargetProductCodes = targetCodes.Select(t => Guid.Parse(t).ToString("B").ToUpperInvariant()).ToArray();
                Engine.Require(Engine.HashFile(path) == e.Hash, "MSP 在唯讀核對期間變更");
            }
            catch (Exception ex) { e.Error = ex.GetBaseException().Message; }
            finally { if (db != null) Marshal.FinalReleaseComObject(db); if (installer != null) Marshal.FinalReleaseComObject(installer); }
            return e;
        }
        /// <summary>
        /// Checks both registry views and collects "pv" from clients whose name contains "Edge"
        /// plus "Update" or "更新". It throws when two matches disagree and returns null when none
        /// match.
        /// </summary>
        static string ReadEdgeUpdater(string pendingPath)
        {
            string version = null;
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey clients = hklm.OpenSubKey("SOFTWARE\\Microsoft\\EdgeUpdate\\Clients"))
            {
                if (clients == null) continue;
                string[] subKeyNames = clients.GetSubKeyNames();
                // More than 128 client keys aborts the read instead of checking only part of them.
                Engine.Require(subKeyNames.Length <= 128, "EdgeUpdate Clients 超過核對範圍");
                foreach (string id in subKeyNames)
                using (RegistryKey client = clients.OpenSubKey(id))
                {
                    if (client == null) continue;
                    string name = (client.GetValue("name", "") ?? "").ToString();
                    if (name.IndexOf("Edge", StringComparison.OrdinalIgnoreCase) < 0 || (name.IndexOf("Update", StringComparison.OrdinalIgnoreCase) < 0 && !name.Contains("更新"))) continue;
                    string v = (client.GetValue("pv", "") ?? "").ToString();
                    if (version != null && version != v) throw new InvalidOperationException("Edge Updater 登錄檢視版本不一致");
                    version = v;
                }
            }
            return version;
        }
        public static PendingReport Read()
        {
            var r = new PendingReport();
            try
            {
                using (RegistryKey main = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Session Manager"))
                {
                    Engine.Require(main != null, "Session Manager 登錄讀取失敗");
                    foreach (string name in new[] { "PendingFileRenameOperations", "PendingFileRenameOperations2" })
                    {
                        // DoNotExpandEnvironmentNames keeps the stored text, so an entry with
                        // "%VAR%" fails Parse's drive-letter check and blocks.
                        object v = main.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        if (v == null) continue;
                        Engine.Require(v is string[], name + " 不是 REG_MULTI_SZ");
                        var items = (string[])v;
                        Engine.Require(items.Length <= 2048, name + " 超過完整分析範圍");
                        // Steps by two because the values alternate source and destination.
                        for (int i = 0; i < items.Length; i += 2)
                        {
                            var row = new PendingPair { ValueName = name, Index = i / 2, Source = Parse(items[i]), Destination = i + 1 < items.Length ? Parse(items[i + 1]) : null };
                            r.Pairs.Add(row);
                            // This catch covers exceptions from Assess and from either callback,
                            // for this pair only, so later pairs are still assessed.
                            try { Assess(row, ReadPatch, ReadEdgeUpdater); } catch (Exception ex) { row.BlocksHost = true; row.Relation = "READ_ERROR"; row.Reason = ex.GetBaseException().Message; }
                        }
                    }
                }
            }
            catch (Exception e) { r.Error = e.GetBaseException().Message; }
            // Finish runs even after a registry failure, so Status becomes NEEDS_REVIEW.
            Finish(r); return r;
        }
        public static void Finish(PendingReport r)
        {
            // Example line: "PendingFileRenameOperations[3]：C:\a → <空目的>；" followed by the Reason.
            r.Blocks = r.Pairs.Where(p => p.BlocksHost).Select(p => p.ValueName + "[" + p.Index + "]：" + (p.Source == null ? "<來源缺失>" : p.Source.Raw) + " → " + (p.Destination == null ? "<目的缺失>" : string.IsNullOrEmpty(p.Destination.Raw) ? "<空目的>" : p.Destination.Raw) + "；" + p.Reason).ToArray();
            // An error or any block takes precedence. Otherwise Status tells an empty registry
            // result apart from pairs that were all cleared.
            r.Status = r.Error != null || r.Blocks.Length > 0 ? "NEEDS_REVIEW" : r.Pairs.Count > 0 ? "NO_DIRECT_HOST_CONFLICT_IDENTIFIED" : "NO_PENDING_PAIRS";
        }
        public static void RequireReady(PendingReport r)
        {
            // The message carries the read error when there is one, and otherwise every block
            // line.
            Engine.Require(r.Error == null && r.Blocks.Length == 0,
                "待處理項目影響尚未釐清，未啟動 Host 安裝；不清除或要求反覆重啟。" + Environment.NewLine + (r.Error ?? string.Join(Environment.NewLine, r.Blocks)));
        }
    }
}
