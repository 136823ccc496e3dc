/*
 * Shows a Windows Forms window that inspects the host component, the browsers and the
 * pending-operation state on background tasks, reports the findings, and then installs. It
 * installs in-process when already elevated, or otherwise launches an elevated copy of itself and
 * waits for that copy's relayed reply. Check runs first from the Shown handler and fills state,
 * whose Plan then drives Install. Both methods share busy, checkStage, errorSummary and the
 * evidence fields, and both finish by writing a JSON snapshot through SaveUserResult. An instance
 * given a relay nonce sends its final RelayReply back and closes, while one given an initial reply
 * only displays it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PortalSetup;
internal sealed class SetupForm : Form
{
 readonly Label title=new Label{Text="準備安裝",Font=new Font("Microsoft JhengHei UI",20,FontStyle.Bold),AutoSize=true};
 readonly Label summary=new Label{Text="正在檢查已安裝元件…",AutoSize=true,MaximumSize=new Size(650,0)};
 readonly Label host=new Label{AutoSize=true,MaximumSize=new Size(650,0)};
 readonly Label browsers=new Label{AutoSize=true,MaximumSize=new Size(650,0)};
 readonly Button install=new Button{Text="安裝",Width=130,Height=38,Enabled=false},close=new Button{Text="關閉",Width=90,Height=38},copy=new Button{Text="複製錯誤摘要",AutoSize=true};
 readonly CheckBox localExtension=new CheckBox{Text="IT 選用：缺少擴充功能時，新增本工具的本機安裝要求",AutoSize=true,Checked=false};
 readonly Button detailToggle=new Button{Text="詳細資訊 ▾",AutoSize=true};
 readonly TextBox details=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,WordWrap=true,Dock=DockStyle.Fill};
 readonly Panel detailPanel=new Panel{Visible=false,Dock=DockStyle.Fill,Height=180};
 /// <summary>
 /// relayNonce being non-null marks an instance that must send its result back, and initialReply
 /// being set replaces checking entirely.
 /// </summary>
 readonly string sid;readonly string relayNonce;readonly RelayReply initialReply;RelayReply receivedReply;
 /// <summary>
 /// Once a caught exception sets lastFailure, Reply returns it instead of building a reply from the
 /// current labels.
 /// </summary>
 RelayReply lastFailure;
 internal int ResultExitCode;
 /// <summary>
 /// busy blocks re-entry into Install and cancels closing, and checkStage names the step running so
 /// a failure reports where it stopped.
 /// </summary>
 bool busy,autoInstall,consent;HostState state;string checkStage="START",errorSummary="尚無安裝錯誤。";AclEvidence securityFailure;
 PendingReport pendingEvidence;List<BrowserState> browserEvidence;Outcome hostOutcome;List<BrowserAction> browserActions;

 /// <summary>
 /// Writes every evidence field to a new JSON file; the millisecond timestamp plus GUID keeps each
 /// call in its own file. A write error only appends a note to details and is not rethrown, so
 /// saving cannot change the install result.
 /// </summary>
 void SaveUserResult(string phase)
 {
  try
  {
   string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SelravanPortal","SetupResults");
   Directory.CreateDirectory(dir);string file=Path.Combine(dir,DateTime.Now.ToString("yyyyMMdd-HHmmssfff")+"-"+Guid.NewGuid().ToString("N")+".json");
   // msiInvoked comes from the relayed reply when one arrived, otherwise from what ElevationRelay
   // observed in this process.
   File.WriteAllText(file,Engine.Json.Serialize(new{at=DateTimeOffset.Now.ToString("o"),installerVersion=Engine.Version,phase=phase,checkStage=checkStage,summary=errorSummary,hostBefore=state,hostResult=hostOutcome,browsers=browserEvidence,browserActions=browserActions,pending=pendingEvidence,securityFailure=securityFailure,executionIdentity=ExecutionEvidence.Read(sid),relayResult=receivedReply,msiInvoked=receivedReply==null?ElevationRelay.ObservedMsi():receivedReply.MsiStarted}),new UTF8Encoding(false));
   details.Text+="\r\n摘要位置："+file;
  }catch(Exception write)
  {
   details.Text+="\r\n摘要儲存失敗（不等同 MSI 失敗）："+write.Message;
  }
 }
 public SetupForm(string userSid,bool auto,bool extension,string relay=null,RelayReply initial=null)
 {
  sid=userSid;autoInstall=auto;consent=extension;relayNonce=relay;initialReply=initial;Text="入口網 LocalInfo 安裝程式 1.3.6";Font=new Font("Microsoft JhengHei UI",10);Width=760;Height=590;MinimumSize=new Size(650,520);
  StartPosition=FormStartPosition.CenterScreen;
  var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(24),ColumnCount=1,RowCount=9};root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  root.Controls.Add(title,0,0);
  root.Controls.Add(new Label{Text="安裝器 1.3.6  ·  Host 6.16.4  ·  Windows 10／11 64 位元",AutoSize=true,Margin=new Padding(0,8,0,12)},0,1);
  root.Controls.Add(summary,0,2);root.Controls.Add(host,0,3);root.Controls.Add(browsers,0,4);root.Controls.Add(localExtension,0,5);
  root.Controls.Add(detailToggle,0,6);detailPanel.Controls.Add(details);root.Controls.Add(detailPanel,0,7);
  root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
  for(int i=1;i<7;i++)root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
  root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
  var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,FlowDirection=FlowDirection.RightToLeft};
  buttons.Controls.Add(close);buttons.Controls.Add(install);buttons.Controls.Add(copy);root.Controls.Add(buttons,0,8);Controls.Add(root);
  // Clicks are ignored while busy, and the FormClosing handler below also cancels closes from the
  // title bar or Alt+F4 during work.
  close.Click+=delegate{if(!busy)Close();};
  detailToggle.Click+=delegate{detailPanel.Visible=!detailPanel.Visible;detailToggle.Text=detailPanel.Visible?"詳細資訊 ▴":"詳細資訊 ▾";};
  copy.Click+=delegate{try{Clipboard.SetText(errorSummary);MessageBox.Show(this,"已複製摘要。","LocalInfo");}catch(Exception ex){details.Text=errorSummary+"\r\n剪貼簿無法使用，請手動選取詳細資訊："+ex.Message;detailPanel.Visible=true;}};
  install.Click+=async delegate{await Install();};
  Shown+=async delegate{
   // With an initial reply no inspection runs; the reply is shown, saved, and the handler stops
   // before any relay step.
   if(initialReply!=null){ApplyReply(initialReply);SaveUserResult("StartupFailure");return;}
   await Check();
   // Auto mode installs only when Check enabled the button, meaning a Keep plan, or an Install or
   // Upgrade plan without pending review. The checkbox is set from consent first because Install
   // reads it.
   if(autoInstall&&install.Enabled)
   {
    localExtension.Checked=consent;
    await Install();
   }
   if(relayNonce!=null)
   {
    // The reply is built after Check and any Install, so it reflects the last state; exit code 0
    // requires the completion title.
    var finalReply=Reply();ResultExitCode=finalReply.Title=="安裝完成"?0:2;
    // busy is cleared before Close because the FormClosing handler cancels while busy. On send
    // failure the window stays open with the full summary shown.
    try{await Task.Run(()=>ElevationRelay.Send(relayNonce,sid,finalReply));busy=false;Close();}
    catch(Exception send){errorSummary+="\r\n無法回傳原視窗："+send;summary.Text="無法回傳原視窗；本視窗已保留完整摘要，請使用複製錯誤摘要。";details.Text=errorSummary;detailPanel.Visible=true;SaveUserResult("RelayFailure");}
   }
  };FormClosing+=delegate(object sender,FormClosingEventArgs e){if(busy){e.Cancel=true;summary.Text="安裝作業尚未結束，請稍候；不強制終止 Windows Installer。";}};
 }

 /// <summary>
 /// Stage prefers the ACL failure stage, then the inspection stage when the plan is NeedsIT, then
 /// checkStage. ErrorCode prefers the ACL code, else "MSI=" plus the exit code (exit code 0 gives
 /// "MSI=0"), else null.
 /// </summary>
 internal RelayReply Reply()
 {
  if(lastFailure!=null)return lastFailure;
  AclEvidence acl=securityFailure;return new RelayReply{SenderPid=Process.GetCurrentProcess().Id,OriginalSid=sid,Stage=acl!=null?acl.Stage:state!=null&&state.Plan=="NeedsIT"?state.Stage:checkStage,TargetPath=acl==null?ElevationRelay.CurrentTarget():acl.Path,Title=title.Text,Message=summary.Text,Summary=errorSummary,HostText=host.Text,BrowserText=browsers.Text,MsiStarted=ElevationRelay.ObservedMsi(),ErrorCode=acl!=null?acl.ErrorCode:hostOutcome!=null&&hostOutcome.ExitCode.HasValue?"MSI="+hostOutcome.ExitCode:null,Execution=ExecutionEvidence.Read(sid),Acl=acl};
 }
 /// <summary>
 /// A missing title falls back to the IT-help text, giving exit code 2. The install button stays
 /// disabled so this window cannot start a second run after an elevated one.
 /// </summary>
 internal void ApplyReply(RelayReply reply)
 {
  receivedReply=reply;securityFailure=reply.Acl;checkStage=reply.Stage;title.Text=reply.Title??"需要 IT 協助";ResultExitCode=title.Text=="安裝完成"?0:2;
  summary.Text=reply.Message;host.Text=reply.HostText??"";browsers.Text=reply.BrowserText??"";
  errorSummary=ElevationRelay.Readable(reply)+"\r\n完整摘要：\r\n"+reply.Summary+"\r\n提升程序退出碼="+(reply.ChildExitCode.HasValue?reply.ChildExitCode.ToString():"UNKNOWN");
  details.Text=errorSummary;detailPanel.Visible=title.Text!="安裝完成";install.Enabled=false;
 }
 internal string CopySummaryForTest{get{return errorSummary;}}
 internal string VisibleMessageForTest{get{return summary.Text;}}
 /// <summary>
 /// Runs the three inspections in order on the thread pool, advancing checkStage before each so the
 /// catch names the failing one. Keep enables a confirm-components button, and Install or Upgrade
 /// enables installing unless pending evidence is NEEDS_REVIEW. Any other plan leaves the button
 /// disabled with an IT-help title.
 /// </summary>
 async Task Check()
 {
  busy=true;install.Enabled=false;
  try
  {
   checkStage="HOST_INSPECTION";
   state=await Task.Run(()=>Engine.InspectHost(sid));securityFailure=state.AclFailure;
   checkStage="BROWSER_INSPECTION";
   var browserStates=await Task.Run(()=>BrowserCheck.Inspect(sid));browserEvidence=browserStates;
   checkStage="PENDING_INSPECTION";
   pendingEvidence=await Task.Run(()=>PendingCheck.Read());
   checkStage="RENDER_RESULT";
   // Built only after all three inspections succeed, so a failure leaves these labels unchanged.
   host.Text="Host："+state.Version+" ／ "+state.Family+" ／ "+(state.Healthy?"完整性已核對":"尚需確認")+"；Native："+state.Native;
   browsers.Text=string.Join("\r\n",browserStates.Select(b=>b.Name+"："+(b.Installed?b.Extension:"未安裝瀏覽器")+"；"+b.Plan))+"\r\n入口網查詢：尚未實測，安裝後請回入口網確認。";
   details.Text="產品及元件詳細資訊：\r\n"+Engine.Json.Serialize(new{host=state,browsers=browserStates,pending=pendingEvidence,signing="本候選未簽署；仍須符合公司防護政策",msiInvoked=false});
   errorSummary="LocalInfo Setup 1.3.6 / Host 6.16.4\r\n"+host.Text+"\r\n"+Engine.DescribeHost(state)+"\r\n"+string.Join("\r\n",pendingEvidence.Blocks);
   if(state.Plan=="Keep"){title.Text="安裝完成";summary.Text="Host 6.16.4 已安裝且健康，不會重新安裝。請確認上列瀏覽器狀態；必要時聯絡 IT。";install.Text="確認元件";install.Enabled=true;}
   else if(state.Plan=="Install"||state.Plan=="Upgrade"){title.Text="準備安裝";summary.Text=state.Plan=="Upgrade"?"將保留原版備份，升級 Host 至 6.16.4。":"將安裝入口網查詢所需 Host 6.16.4。";install.Text="安裝";install.Enabled=true;if(pendingEvidence.Status=="NEEDS_REVIEW"){title.Text="需要 IT 協助";summary.Text="Host 尚未安裝／升級："+(pendingEvidence.Error??pendingEvidence.Blocks.FirstOrDefault())+"。明細已保存，不需另跑診斷或反覆重新啟動。";install.Enabled=false;}}
   else {title.Text="需要 IT 協助";summary.Text=state.Plan=="PreservePilot"?"此電腦為 Pilot 家族，本工具不會混裝 Central。":state.Plan=="NoDowngrade"?"已安裝較新版本，不會自動降版。":"檢查停止："+(state.Problems.FirstOrDefault()??"階段="+state.Stage+"；狀態="+state.Status)+"。沒有執行安裝。";}
  }catch(Exception ex){title.Text="需要 IT 協助";summary.Text="檢查未完成，沒有安裝。";details.Text=ex.ToString();lastFailure=ElevationRelay.Failure(sid,checkStage,ElevationRelay.CurrentTarget(),ex,ElevationRelay.ObservedMsi());errorSummary=lastFailure.Summary;summary.Text="檢查階段="+checkStage+"："+ex.GetBaseException().Message+"。沒有執行安裝。";}
  finally{SaveUserResult("CheckOnly");if(title.Text=="需要 IT 協助")ResultExitCode=2;busy=false;}
 }

 /// <summary>
 /// Takes one of two paths. A non-admin process with real work to do launches itself with runas and
 /// the arguments "--elevated &lt;sid&gt; &lt;mode&gt; &lt;nonce&gt;", then shows the relayed
 /// reply. Otherwise the work runs here.
 /// </summary>
 async Task Install()
 {
  if(busy)return;
  bool selected=localExtension.Checked;
  // Work counts as real when the plan is not Keep or the extension option is ticked; a Keep plan
  // without it stays in this process even without admin rights.
  if(!Engine.Admin()&&(state.Plan!="Keep"||selected))
  {
   busy=true;install.Enabled=false;close.Enabled=false;localExtension.Enabled=false;
   title.Text="安裝中";summary.Text="正在等候管理員程序；原視窗會保留並接收結果，不會自動再次啟動安裝。";
   // There is no catch, so an exception from Run reaches the click handler, but the finally still
   // clears busy and re-enables Close.
   try
   {
    // ElevationRelay.Run supplies the nonce n to this launch delegate and also receives the value
    // 720000.
    var reply=await ElevationRelay.Run(sid,n=>Process.Start(new ProcessStartInfo(Application.ExecutablePath,"--elevated "+sid+" "+(selected?"local-extension":"host-only")+" "+n){UseShellExecute=true,Verb="runas"}),720000);
    ApplyReply(reply);SaveUserResult("ElevatedResult");
   }
   finally{busy=false;close.Enabled=true;}
   return;
  }
  busy=true;install.Enabled=false;close.Enabled=false;localExtension.Enabled=false;title.Text="安裝中";
  summary.Text="正在核對元件，請稍候；不會自動關閉瀏覽器或重新啟動電腦。";
  // On any exception the catch records ACL evidence found in it and a failure reply that Reply
  // returns later. The finally always saves and forces exit code 2 unless the title reads
  // complete.
  try
  {
   Outcome outcome;
   checkStage="INSTALL_PRECONDITIONS";
   // Keep without the extension produces a synthetic Complete outcome and never calls
   // Engine.Install.
   if(state.Plan=="Keep"&&!selected)outcome=new Outcome{Status="Complete",Message="Host 已安裝且健康，未重新安裝。",Before=state,After=state,Plan="Keep"};
   else
   {
    outcome=await Task.Run(()=>Engine.Install(sid));
   }
   hostOutcome=outcome;
   securityFailure=outcome.AclFailure;
   // Browser install requests are added only after a Complete host result. A transaction directory
   // is created under Engine.Store when the host step gave none, and a browser error becomes one
   // BROWSER_NEEDS_IT action instead of failing the run.
   if(selected&&outcome.Status=="Complete")
   {
    try
    {
     if(outcome.Transaction==null)
     {
      Engine.ProtectDirectory(Engine.Store);outcome.Transaction=Path.Combine(Engine.Store,Guid.NewGuid().ToString("D"));Engine.ProtectDirectory(outcome.Transaction);
     }
     browserActions=await Task.Run(()=>BrowserCheck.AddLocalRequests(sid,outcome.Transaction));
    }catch(Exception browserError)
    {
     browserActions=new List<BrowserAction>{new BrowserAction{Browser="Browser stage",Status="BROWSER_NEEDS_IT",Message=browserError.GetBaseException().Message}};
    }
   }
   // Browsers are inspected again so the verdict uses their state after installation, not the
   // state seen by Check.
   var after=await Task.Run(()=>BrowserCheck.Inspect(sid));browserEvidence=after;
   host.Text="Host："+(outcome.After==null?"未確認":outcome.After.Version)+"；Native："+(outcome.After==null?"未確認":outcome.After.Native)+"；安裝結果："+outcome.Status;
   // For example, a Complete host plus one installed browser whose FilesPresent is false still
   // yields the IT-help title.
   bool actionRequired=after.Any(b=>b.Installed&&(!b.FilesPresent||b.Conflict||b.Error!=null||b.PolicyStatus=="UNKNOWN_REVIEW"))||(browserActions!=null&&browserActions.Any(a=>a.Status=="BROWSER_NEEDS_IT"||a.Status=="UNCHANGED_RECHECK_REQUIRED"));
   title.Text=outcome.Status=="Complete"&&!actionRequired?"安裝完成":"需要 IT 協助";
   summary.Text=outcome.Message+(outcome.AclFailure==null?"":" "+outcome.Error)+(actionRequired?" Host 與擴充功能狀態不同；請依下列提示完成瀏覽器元件。":"")+" 入口網查詢仍需由使用者主動確認。";
   browsers.Text=string.Join("\r\n",after.Select(b=>b.Name+"："+b.Extension+"；"+b.Plan));
   details.Text=Engine.Json.Serialize(new{hostResult=outcome,browsers=after,browserActions=browserActions,pending=pendingEvidence});
   errorSummary="LocalInfo Setup 1.3.6 / Host 6.16.4\r\nHost 狀態="+outcome.Status+"；MSI退出碼="+outcome.ExitCode+"\r\n"+outcome.Message+"\r\n"+outcome.Error+"\r\n"+browsers.Text+"\r\n日誌="+outcome.Transaction;
   // Only the button text changes; the button was disabled at the start of Install and stays
   // disabled.
   if(outcome.Status=="Complete"||outcome.Status=="RestartRequired")install.Text="已處理";
  }catch(Exception ex){title.Text="需要 IT 協助";summary.Text="作業未完成，請複製錯誤摘要交給 IT；不自動重試。";details.Text=ex.ToString();securityFailure=AclChecks.Find(ex);lastFailure=ElevationRelay.Failure(sid,ElevationRelay.CurrentPhase(),ElevationRelay.CurrentTarget(),ex,ElevationRelay.ObservedMsi());errorSummary=lastFailure.Summary;summary.Text=lastFailure.Message;}
  finally{SaveUserResult("InstallResult");if(title.Text!="安裝完成")ResultExitCode=2;busy=false;close.Enabled=true;}
 }
}
