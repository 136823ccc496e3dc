/*
 * Turns registry policy rows into a deployment status for one browser extension and its native
 * messaging host, and starts the setup window either normally or in an elevated mode. Classify
 * reads Policies and Error from a BrowserState and writes Conflict, ExactForce, RelevantPolicy,
 * Evidence and PolicyStatus back into it, using Effective to pick one scope and view per policy
 * kind. Main checks the command line, runs SetupForm and returns its exit code. If startup throws,
 * Main builds a failure relay, sends it when a valid nonce was given, and otherwise shows it in a
 * new SetupForm, returning 2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PortalSetup;
namespace PortalSetup { public static class PolicyCheck {
public static bool CompanySource(string value) { return value == Engine.Update || value == "https://portal.corp.example/localinfo-extension/update.xml"; }
/// <summary>
/// Matches only the "id;source" form with an accepted source, so Engine.Id+";"+Engine.Update passes
/// while a bare Engine.Id fails because StartsWith needs the semicolon.
/// </summary>
static bool CompanyRequest(string value) { return value.StartsWith(Engine.Id+";", StringComparison.Ordinal) && CompanySource(value.Substring(Engine.Id.Length + 1)); }
/// <summary>
/// Returns the rows of one kind from the first non-empty bucket in the order Machine/64,
/// Machine/32, User/64, User/32; rows in later buckets are ignored rather than merged.
/// </summary>
static PolicyDatum[] Effective(BrowserState s, string kind) {
 var q=s.Policies.Where(p=>p.Kind==kind);
 foreach(string scope in new[]{"Machine","User"}) foreach(string view in new[]{"Registry64","Registry32"}) { var hit=q.Where(p=>p.Scope==scope && p.View==view).ToArray(); if(hit.Length>0) return hit; }
 return new PolicyDatum[0]; }
static bool Has(IEnumerable<PolicyDatum> rows,string value){ return rows.Any(p=>p.Value==value); }
/// <summary>
/// Only called inside Classify's try block, so whatever Require raises ends in the READ_ERROR path.
/// </summary>
static Dictionary<string,object> Map(object v){ var m=v as Dictionary<string,object>; Engine.Require(m!=null,"ExtensionSettings 格式不是物件"); return m; }
/// <summary>
/// A missing key gives null, which callers treat as not set; a present value that is not a string
/// is rejected.
/// </summary>
static string Text(Dictionary<string,object> m,string key){ object v; if(!m.TryGetValue(key,out v)) return null; Engine.Require(v is string,"政策欄位型別錯誤："+key); return (string)v; }
/// <summary>
/// A missing key gives an empty array; a JSON string is excluded explicitly because a string is
/// itself enumerable.
/// </summary>
static string[] Strings(Dictionary<string,object> m,string key){ object v; if(!m.TryGetValue(key,out v)) return new string[0]; Engine.Require(v is System.Collections.IEnumerable && !(v is string),"政策清單型別錯誤："+key); return ((System.Collections.IEnumerable)v).Cast<object>().Select(x=>{Engine.Require(x is string,"政策清單值不合法");return (string)x;}).ToArray(); }
static bool PortalPattern(string p){ return p=="<all_urls>" || p=="*://*/*" || p=="*://*" || p=="https://*/*" || p=="https://*" || p=="*://portal.corp.example/*" || p=="*://portal.corp.example" || p=="https://portal.corp.example/*" || p=="https://portal.corp.example" || p=="*://*.corp.example/*" || p=="*://*.corp.example"; }
public static void Classify(BrowserState s) {
 // Outputs are reset first so a reused state keeps no earlier result; RelevantPolicy counts any
 // row, before any filtering.
 s.Conflict=false; s.ExactForce=false; s.RelevantPolicy=s.Policies.Count>0; s.PolicyStatus="MISSING";
 // A read error skips all evidence and analysis.
 if(s.Error!=null){ s.PolicyStatus="READ_ERROR"; return; }
 s.Evidence.Add("Registry evidence only: Machine before User, 64 before 32 per policy; browser/cloud effective state NOT_VERIFIED");
 foreach(var p in s.Policies) s.Evidence.Add(p.Scope+"/"+p.View+"/"+p.Kind+"/"+p.Name+"="+p.Value);
 var issues=new List<string>(); bool unknown=false;
 var forceDef=Effective(s,"ExtensionInstallForcelist").Where(p=>p.Value==Engine.Id || p.Value.StartsWith(Engine.Id+";", StringComparison.Ordinal)).ToArray();
 s.ExactForce=forceDef.Any(p=>CompanyRequest(p.Value));
 // A bare id or a foreign source counts as a different source unless ExtensionSettings later sets
 // an install mode.
 bool differentSource=forceDef.Any(p=>!CompanyRequest(p.Value));
 var settingsRows=Effective(s,"ExtensionSettings");
 if(settingsRows.Length>0) {
  try {
   // Two effective ExtensionSettings rows are rejected rather than merged.
   Engine.Require(settingsRows.Length==1,"ExtensionSettings 重複");
   var map=Map(Engine.Json.DeserializeObject(settingsRows[0].Value));
   Dictionary<string,object> entry=null, def=null; object v;
   if(map.TryGetValue("*",out v)) def=Map(v);
   // A key may list several ids separated by commas; each one is trimmed before comparing.
   var ids=map.Where(p=>p.Key.Split(',').Any(id=>id.Trim()==Engine.Id)).ToArray();
   Engine.Require(ids.Length<=1,"本工具 ExtensionSettings 重複");
   if(ids.Length==1) entry=Map(ids[0].Value);
   string mode=entry==null?null:Text(entry,"installation_mode");
   string update=entry==null?null:Text(entry,"update_url");
   if(mode=="blocked" || mode=="removed") issues.Add("ExtensionSettings 本工具 installation_mode="+mode);
   // An install mode here overrides the forcelist source check, and with an accepted update_url it
   // also counts as an exact force.
   if(mode=="force_installed" || mode=="normal_installed") { differentSource=false; if(CompanySource(update)) s.ExactForce=true; else issues.Add("ExtensionSettings 本工具更新來源不同或缺少來源"); }
   // The "*" defaults apply only when there is no entry for this extension and no exact force.
   if(entry==null && !s.ExactForce && def!=null) { entry=def; mode=Text(entry,"installation_mode"); if(mode=="blocked" || mode=="removed") issues.Add("ExtensionSettings 預設禁止，未找到本工具部署例外"); }
   if(entry!=null) {
    if(Strings(entry,"blocked_permissions").Contains("nativeMessaging") && !Strings(entry,"allowed_permissions").Contains("nativeMessaging")) issues.Add("ExtensionSettings 禁止 nativeMessaging 權限");
    if(Strings(entry,"runtime_blocked_hosts").Any(PortalPattern) && !Strings(entry,"runtime_allowed_hosts").Any(PortalPattern)) issues.Add("ExtensionSettings 限制本入口網站來源");
    string req=Text(entry,"minimum_version_required");
    // "6.16.3" is above 6.16.2 and is reported; "6.16" parses as 6.16, which is lower, so it
    // passes.
    if(req!=null){ Version rv; Engine.Require(Version.TryParse(req,out rv),"minimum_version_required 格式錯誤"); if(rv>new Version(6,16,2)) issues.Add("政策要求高於目前 Extension 6.16.2"); }
    // Any key outside this list marks the result for review instead of as a conflict.
    if(entry.Keys.Any(k=>!new[]{"installation_mode","update_url","blocked_permissions","allowed_permissions","runtime_blocked_hosts","runtime_allowed_hosts","minimum_version_required","override_update_url","toolbar_state","blocked_install_message"}.Contains(k))) unknown=true;
   }
  } catch (Exception x) { s.Error="政策資料解析失敗："+x.GetBaseException().Message; s.PolicyStatus="READ_ERROR"; s.Evidence.Add(s.Error); return; }
 }
 if(Effective(s,"ExpandedExtensionSettings").Length>0) unknown=true;
 if(differentSource) issues.Add("ExtensionInstallForcelist 本工具更新來源不同或缺少來源");
 // A block by id or "*" counts only when the extension is not force installed and not allowlisted.
 if(Effective(s,"ExtensionInstallBlocklist").Any(p=>p.Value==Engine.Id || p.Value=="*") && !s.ExactForce && !Has(Effective(s,"ExtensionInstallAllowlist"),Engine.Id)) issues.Add("ExtensionInstallBlocklist 禁止本工具且無部署／允許例外");
 if(Effective(s,"NativeMessagingBlocklist").Any(p=>p.Value==Engine.NativeName || p.Value=="*") && !Has(Effective(s,"NativeMessagingAllowlist"),Engine.NativeName)) issues.Add("NativeMessagingBlocklist 禁止本 Host 且無允許例外");
 // Cloud or enrollment values other than "0" mean the registry may not show the effective state.
 if(s.Policies.Any(p=>(p.Kind.StartsWith("Cloud") || p.Kind.Contains("Enrollment")) && p.Value!="0")) unknown=true;
 s.Conflict=issues.Count>0;
 foreach(string x in issues) s.Evidence.Add("具體設定衝突："+x);
 // Status priority is CONFLICT, then UNKNOWN_REVIEW, then MATCHING when exactly forced, otherwise
 // MISSING.
 s.PolicyStatus=s.Conflict?"CONFLICT":(unknown?"UNKNOWN_REVIEW":(s.ExactForce?"MATCHING":"MISSING"));
}
} }
static class Program { [STAThread] static int Main(string[] args) {
 // The nonce is taken before the try block so the catch block can still reply through it.
 string sid=WindowsIdentity.GetCurrent().User.Value, nonce=args.Length==4 && args[0]=="--elevated" && ElevationRelay.ValidNonce(args[3])?args[3]:null;
 try {
  bool el=args.Length==4 && args[0]=="--elevated";
  // Elevated mode requires admin rights, a SID of the S-1-5-21 pattern, one of two mode words and
  // a valid nonce; the given SID then replaces the current user's.
  if(el) { if(!Engine.Admin() || !Regex.IsMatch(args[1], "^S-1-5-21-\\d+-\\d+-\\d+-\\d+$") || (args[2]!="host-only" && args[2]!="local-extension") || nonce==null) throw new InvalidOperationException("啟動參數或管理員授權不符，尚未安裝。"); sid=args[1]; }
  else if(args.Length!=0) throw new InvalidOperationException("不支援的參數，尚未安裝。");
  Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
  var app=new SetupForm(sid,el,el && args[2]=="local-extension",nonce,null); Application.Run(app); return app.ResultExitCode;
 } catch(Exception e) {
  if(args.Length==4 && nonce!=null) sid=args[1];
  var relay=ElevationRelay.Failure(sid,"ELEVATED_STARTUP",Application.ExecutablePath,e,ElevationRelay.ObservedMsi());
  // When the relay is sent, Main returns 2 without a window; if sending fails, the error is added
  // to the summary shown by the form.
  if(nonce!=null) { try { ElevationRelay.Send(nonce,sid,relay); return 2; } catch(Exception sendError) { relay.Summary=relay.Summary+"\r\n回傳失敗："+sendError.Message; } }
  Application.Run(new SetupForm(sid,false,false,null,relay)); return 2;
 }
 }
}
