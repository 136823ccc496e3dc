/*
 * Reports, for each browser it checks, whether that browser is installed and how its machine and
 * user extension policies affect this tool's extension, and it can add a machine forced-install
 * entry. Inspect reads the App Paths entry and the policy keys in both registry views into a
 * BrowserState. It then has PolicyCheck.Classify set PolicyStatus and maps that status to a status
 * text and a next step. AddLocalRequests runs the same inspection again and writes only when the
 * status is MISSING, the program file exists and the machine is domain-joined. It saves the
 * earlier policy rows first, then inspects once more to report whether the new entry reads back as
 * MATCHING.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace PortalSetup
{
    public static class BrowserCheck
    {
        /// <summary>
        /// Name, vendor, policy key and program of each browser that is checked.
        /// </summary>
        static readonly string[][] Browsers = { new[] { "Microsoft Edge", "Microsoft", @"SOFTWARE\Policies\Microsoft\Edge", "msedge.exe" }, new[] { "Google Chrome", "Google", @"SOFTWARE\Policies\Google\Chrome", "chrome.exe" } };
        /// <summary>
        /// These are policy subkeys read as lists. Each value under one of them becomes one
        /// PolicyDatum, with the list name as its Kind.
        /// </summary>
        static readonly string[] Lists = { "ExtensionInstallForcelist", "ExtensionInstallBlocklist", "ExtensionInstallAllowlist", "NativeMessagingBlocklist", "NativeMessagingAllowlist" };
        /// <summary>
        /// Every read runs once per view, so one policy can produce two rows that differ only in
        /// View.
        /// </summary>
        static readonly RegistryView[] Views = { RegistryView.Registry64, RegistryView.Registry32 };

        /// <summary>
        /// Returns one state per Browsers entry, in array order, so callers always get one row per
        /// checked browser.
        /// </summary>
        public static List<BrowserState> Inspect(string sid) { return Browsers.Select(b => Inspect(sid, b)).ToList(); }

        /// <summary>
        /// Each read is caught on its own; the first failure is kept in Error, which Classify turns
        /// into READ_ERROR.
        /// </summary>
        static void Read(BrowserState s, Action read) { try { read(); } catch (Exception ex) { if (s.Error == null) s.Error = ex.GetBaseException().Message; } }

        static BrowserState Inspect(string sid, string[] b)
        {
            var s = new BrowserState { Name = b[0], Vendor = b[1] };
            foreach (var view in Views)
            {
                // Installed from the App Paths entry in either view; FilesPresent when the program it names exists.
                Read(s, () => { using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view)) using (var app = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + b[3])) if (app != null) { s.Installed = true; s.FilesPresent |= File.Exists(Convert.ToString(app.GetValue(""))); } });
                Read(s, () => { using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view)) Policies(s, hklm, b[2], "Machine", view); });
                // UserHiveLoaded is set only after Engine.UserRoot returns. If UserRoot throws,
                // the flag stays false and the failure goes into Error. The returned prefix is
                // placed before the policy path, so user policies are read under that root.
                Read(s, () => { string prefix; using (var root = Engine.UserRoot(sid, view, out prefix)) { s.UserHiveLoaded = true; Policies(s, root, prefix + b[2], "User", view); } });
            }
            // Classify must run after every read, so that READ_ERROR can reflect any Error caught
            // above.
            PolicyCheck.Classify(s);
            // The checks run in order. Not installed wins over everything. Next comes a read error
            // or a missing program file, even if the policy would otherwise be MATCHING. When
            // files are missing and no read failed, Error is null and the fallback text is shown.
            // Any status other than the four named ones falls through to the last pair.
            string[] text = !s.Installed ? new[] { "未安裝瀏覽器", "不需處理" }
                : s.PolicyStatus == "READ_ERROR" || !s.FilesPresent ? new[] { "無法確認（" + (s.Error ?? "瀏覽器檔案缺少") + "）", "需要 IT 核對瀏覽器檔案或政策" }
                : s.PolicyStatus == "MATCHING" ? new[] { "政策已要求安裝本工具", "請關閉並重新開啟瀏覽器，再回入口網查詢" }
                : s.PolicyStatus == "MISSING" ? new[] { "政策尚未要求安裝本工具", "請 IT 部署擴充功能，或由 IT 勾選本機安裝要求選項" }
                : s.PolicyStatus == "CONFLICT" ? new[] { "瀏覽器政策與本工具衝突", "需要 IT 調整瀏覽器政策" }
                : new[] { "政策需人工核對", "需要 IT 核對雲端或擴充設定政策" };
            // Extension holds the status text and Plan the next step. AddLocalRequests reuses both
            // in its messages.
            s.Extension = text[0]; s.Plan = text[1];
            return s;
        }

        static void Policies(BrowserState s, RegistryKey root, string path, string scope, RegistryView view)
        {
            using (var key = root.OpenSubKey(path))
            {
                // A missing policy key adds no rows instead of failing.
                if (key == null) return;
                Action<string, string, object> add = (kind, name, value) => s.Policies.Add(new PolicyDatum { Scope = scope, View = view.ToString(), Kind = kind, Name = name, Value = Convert.ToString(value) });
                // Name is the registry value name, and Value is its data passed through
                // Convert.ToString.
                foreach (var list in Lists) using (var values = key.OpenSubKey(list)) if (values != null) foreach (var name in values.GetValueNames()) add(list, name, values.GetValue(name));
                // The single-value form of ExtensionSettings is kept as raw text for Classify to
                // parse as JSON.
                var settings = key.GetValue("ExtensionSettings"); if (settings != null) add("ExtensionSettings", "ExtensionSettings", settings);
                // The expanded registry form keeps one subkey per extension id.
                using (var expanded = key.OpenSubKey("ExtensionSettings")) if (expanded != null) add("ExpandedExtensionSettings", "ExtensionSettings", string.Join(",", expanded.GetSubKeyNames()));
                // Values whose names start with "Cloud" or contain "Enrollment" keep their own
                // name as Kind, so Classify can tell them apart.
                foreach (var name in key.GetValueNames().Where(n => n.StartsWith("Cloud", StringComparison.Ordinal) || n.Contains("Enrollment"))) add(name, name, key.GetValue(name));
            }
        }

        public static List<BrowserAction> AddLocalRequests(string sid, string transaction)
        {
            var actions = new List<BrowserAction>();
            foreach (var b in Browsers)
            {
                // Each browser is inspected afresh, so the decision always rests on the current
                // registry state.
                var s = Inspect(sid, b);
                if (!s.Installed) continue;
                if (s.PolicyStatus == "MATCHING") actions.Add(new BrowserAction { Browser = s.Name, Status = "ALREADY_REQUESTED", Message = s.Plan });
                else if (s.PolicyStatus != "MISSING" || !s.FilesPresent) actions.Add(new BrowserAction { Browser = s.Name, Status = "BROWSER_NEEDS_IT", Message = s.Extension + "：" + string.Join("；", s.Evidence) });
                // Chrome and Edge on Windows honour a forced install from an update URL outside their
                // stores only on domain-joined machines, so nothing is written elsewhere.
                else if (!Engine.DomainJoined()) actions.Add(new BrowserAction { Browser = s.Name, Status = "UNCHANGED_RECHECK_REQUIRED", Message = "此電腦未加入網域，瀏覽器不接受商店外的強制安裝；沒有寫入要求，請 IT 部署後再檢查" });
                else
                {
                    // The policy rows as they were are kept in the transaction before the request is written.
                    File.WriteAllText(Path.Combine(transaction, "browser-policy-" + s.Vendor + ".json"), Engine.Json.Serialize(s.Policies), new UTF8Encoding(false));
                    // The policy snapshot is written before this key is opened, so if writing the
                    // snapshot fails, the registry is never touched. The entry goes into the
                    // 64-bit view only, but the inspection afterwards reads both views.
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var list = hklm.CreateSubKey(b[2] + @"\ExtensionInstallForcelist"))
                    { int n = 1; while (list.GetValue(n.ToString()) != null) n++; list.SetValue(n.ToString(), Engine.Id + ";" + Engine.Update, RegistryValueKind.String); }
                    var after = Inspect(sid, b);
                    // Success is judged by reading back. The result is LOCAL_REQUEST_ADDED only
                    // when the fresh inspection is MATCHING; otherwise it is BROWSER_NEEDS_IT with
                    // the fresh status text.
                    actions.Add(new BrowserAction { Browser = s.Name, Status = after.PolicyStatus == "MATCHING" ? "LOCAL_REQUEST_ADDED" : "BROWSER_NEEDS_IT", Message = after.Extension + "：" + after.Plan });
                }
            }
            return actions;
        }
    }
}
