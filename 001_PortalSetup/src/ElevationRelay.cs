/*
 * Carries the result of an elevated child process back to the process that launched it, over a
 * named pipe whose name ends in a one-time nonce. Run creates the pipe server before calling
 * launch, so the child, which is given the nonce, can connect through Send. Receive checks the
 * client's process id, a 4-byte length prefix and the reply's identity fields, then writes the
 * acknowledgement that Send waits for. Run races the reply against the child's exit and a timeout,
 * and returns failures as a RelayReply built by Failure instead of throwing them.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;

namespace PortalSetup
{
    internal static class ElevationRelay
    {
        /// <summary>
        /// Upper bound in bytes (2^20, 1 MiB) for the serialized reply, used both by the length
        /// check and as the serializer's MaxJsonLength.
        /// </summary>
        const int Limit = 1048576;
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint pid);
        /// <summary>
        /// Accepts only the 32-hex-digit "N" form that Run produces with Guid.ToString("N"), so
        /// braces, hyphens and null are rejected before the value goes into a pipe name.
        /// </summary>
        internal static bool ValidNonce(string value) { Guid g; return value != null && value.Length == 32 && Guid.TryParseExact(value, "N", out g); }
        internal static string CurrentTarget() { try { return Engine.InstallTarget; } catch { return null; } }
        internal static string CurrentPhase() { try { return Engine.InstallPhase; } catch { return "UNKNOWN_STAGE"; } }
        /// <summary>
        /// The continuation reads Exception on a faulted task so that the fault counts as observed
        /// even if the task is abandoned after a timeout.
        /// </summary>
        internal static void Observe(Task task) { _ = task.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted); }
        internal static bool? ObservedMsi() { try { return Engine.MsiStarted; } catch { return null; } }
        /// <summary>
        /// Builds a failure reply stamped with this process's id. The target is replaced by the
        /// path in any ACL evidence found in the exception. ErrorCode is "Win32=" plus the native
        /// code for a Win32Exception, otherwise the HResult as eight hex digits, e.g. -2147467259
        /// gives "HResult=0x80004005".
        /// </summary>
        internal static RelayReply Failure(string sid, string stage, string target, Exception ex, bool? started)
        {
            AclEvidence acl = AclChecks.Find(ex);
            Win32Exception native = ex as Win32Exception;
            RelayReply r = new RelayReply { SenderPid = Process.GetCurrentProcess().Id, OriginalSid = sid, Stage = stage, TargetPath = acl == null ? target : acl.Path, Title = "需要 IT 協助", Message = ex.GetBaseException().Message, ErrorCode = native == null ? "HResult=0x" + ex.HResult.ToString("X8") : "Win32=" + native.NativeErrorCode, MsiStarted = started, Execution = ExecutionEvidence.Read(sid), Acl = acl };
            r.Summary = Readable(r) + "\r\n例外明細：\r\n" + ex.ToString();
            return r;
        }
        /// <summary>
        /// Renders a reply as CRLF-separated lines; a null MsiStarted prints UNKNOWN, and Execution
        /// and Acl are appended as JSON.
        /// </summary>
        internal static string Readable(RelayReply r) { return "LocalInfo Setup " + r.InstallerVersion + " / Host 6.16.4\r\n階段=" + r.Stage + "\r\n目標=" + (r.TargetPath ?? "UNKNOWN") + "\r\nMSI是否啟動=" + (r.MsiStarted.HasValue ? (r.MsiStarted.Value ? "YES" : "NO") : "UNKNOWN") + "\r\n" + (r.ErrorCode ?? "錯誤碼=UNKNOWN（詳見完整摘要）") + "\r\n" + r.Message + "\r\n執行資訊=" + new JavaScriptSerializer().Serialize(r.Execution) + "\r\nACL=" + (r.Acl == null ? "未取得；不代表安全或不安全" : new JavaScriptSerializer().Serialize(r.Acl)); }
        /// <summary>
        /// Every identity field must match what this process expects: protocol 1, the same
        /// installer version, the nonce and SID it generated, and the child's pid. A non-empty
        /// Summary is also required; any mismatch throws.
        /// </summary>
        internal static void ValidateReply(RelayReply r, string nonce, string sid, int expectedPid) { if (r == null || r.Protocol != 1 || r.InstallerVersion != Engine.Version || r.Nonce != nonce || r.OriginalSid != sid || r.SenderPid != expectedPid || string.IsNullOrEmpty(r.Summary)) throw new InvalidDataException("提升程序回覆身分或格式不符；MSI狀態UNKNOWN"); }
        internal static NamedPipeServerStream Server(string nonce, string sid)
        {
            if (!ValidNonce(nonce)) throw new ArgumentException("Invalid relay nonce");
            // Protecting the ACL drops inherited rules, so only the three explicit rules below
            // apply, and the owner is set to the caller's SID.
            var security = new PipeSecurity(); security.SetAccessRuleProtection(true, false); security.SetOwner(new SecurityIdentifier(sid));
            // The caller's SID, LocalSystem and the built-in Administrators group get ReadWrite on
            // the pipe.
            string[] allowed = new string[] { sid, "S-1-5-18", "S-1-5-32-544" };
            foreach (string principal in allowed) security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(principal), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            // Only one server instance is allowed, and async options let the wait in Receive run
            // on a pool thread.
            return new NamedPipeServerStream("SelravanLocalInfo-" + nonce, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 65536, security);
        }
        internal static RelayReply Receive(NamedPipeServerStream pipe, string nonce, string sid, int expectedPid)
        {
            // Blocks until a client connects; Run calls this inside Task.Run so the timeout race
            // can proceed.
            pipe.WaitForConnection();
            uint actualPid;
            // The connecting process must be the launched child itself; a different pid is
            // rejected before any bytes are read.
            if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out actualPid) || (int)actualPid != expectedPid) throw new InvalidDataException("提升回傳程序PID核對失敗");
            using (BinaryReader reader = new BinaryReader(pipe, Encoding.UTF8, true))
            {
                // The Int32 prefix that Send writes with BinaryWriter; zero, negative or
                // over-limit lengths are rejected before allocating.
                int length = reader.ReadInt32(); if (length <= 0 || length > Limit) throw new InvalidDataException("提升回覆長度不符");
                // ReadBytes returns fewer bytes when the stream ends early, so a short read is
                // treated as an incomplete reply.
                byte[] bytes = reader.ReadBytes(length); if (bytes.Length != length) throw new EndOfStreamException("提升回覆不完整");
                RelayReply r = new JavaScriptSerializer { MaxJsonLength = Limit }.Deserialize<RelayReply>(Encoding.UTF8.GetString(bytes));
                ValidateReply(r, nonce, sid, expectedPid);
                // The acknowledgement is written only after validation passes; if validation
                // throws, Send's 10-second wait fails instead.
                using (BinaryWriter ack = new BinaryWriter(pipe, Encoding.UTF8, true)) { ack.Write(0x4C49); ack.Flush(); }
                return r;
            }
        }
        internal static void Send(string nonce, string sid, RelayReply reply)
        {
            if (!ValidNonce(nonce)) throw new ArgumentException("Invalid relay nonce");
            // Fills the identity fields itself, so the caller cannot send a reply that
            // ValidateReply would reject on nonce, SID or pid.
            reply.Nonce = nonce; reply.OriginalSid = sid; reply.SenderPid = Process.GetCurrentProcess().Id;
            byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = Limit }.Serialize(reply));
            if (bytes.Length > Limit) throw new InvalidDataException("錯誤摘要超過回傳上限；請保留子視窗摘要");
            // Identification level lets the server learn the client's identity without acting as
            // it.
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", "SelravanLocalInfo-" + nonce, PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.Identification))
            {
                // Gives up with a timeout after 10 seconds if the server pipe is not accepting
                // connections.
                pipe.Connect(10000);
                using (BinaryWriter w = new BinaryWriter(pipe, Encoding.UTF8, true)) { w.Write(bytes.Length); w.Write(bytes); w.Flush(); }
                // The read runs on a separate task so the wait below can be bounded to 10 seconds;
                // the value must equal the one Receive writes.
                Task<int> read = Task.Run(() => { using (BinaryReader reader = new BinaryReader(pipe, Encoding.UTF8, true)) return reader.ReadInt32(); });
                if (!read.Wait(10000) || read.Result != 0x4C49) throw new IOException("原視窗未確認收到回覆；保留子視窗摘要");
            }
        }
        internal static async Task<RelayReply> Run(string sid, Func<string, Process> launch, int timeoutMs)
        {
            string nonce = Guid.NewGuid().ToString("N");
            // Reported with pipe-creation errors: false means nothing was launched, and it becomes
            // null once launch is attempted.
            bool? started = false;
            try
            {
                using (NamedPipeServerStream server = Server(nonce, sid))
                {
                    Process launched;
                    try
                    {
                        // From here on the launch may have happened, so later failures report MSI
                        // state as unknown.
                        started = null;
                        launched = launch(nonce);
                    }
                    catch (Win32Exception launchError) { return Failure(sid, "UAC_PROCESS_START", Application.ExecutablePath, launchError, false); }
                    catch (Exception launchError) { return Failure(sid, "UAC_PROCESS_START", Application.ExecutablePath, launchError, null); }
                    if (launched == null) return Failure(sid, "UAC_PROCESS_START", null, new InvalidOperationException("提升程序未取得可等待的程序識別"), null);
                    using (Process child = launched)
                    {
                        // Both waits block, so they run on pool threads and are raced below
                        // together with the timeout.
                        Task<RelayReply> receive = Task.Run(() => Receive(server, nonce, sid, child.Id));
                        Task<int> exitWait = Task.Run(() => { child.WaitForExit(); return child.ExitCode; });
                        Observe(receive); Observe(exitWait);
                        Task first = await Task.WhenAny(receive, exitWait, Task.Delay(timeoutMs)).ConfigureAwait(false);
                        // If waiting for exit itself faulted, the exit tells nothing, so the reply
                        // gets a fresh full timeout. After a normal exit the reply gets a
                        // 1.5-second grace period, since it may already be in flight.
                        if (first == exitWait && exitWait.IsFaulted) { var ignored = exitWait.Exception; first = await Task.WhenAny(receive, Task.Delay(timeoutMs)).ConfigureAwait(false); }
                        else if (first == exitWait) await Task.WhenAny(receive, Task.Delay(1500)).ConfigureAwait(false);
                        // A faulted receive counts as completed too; awaiting it rethrows, and the
                        // catch reports CHILD_RESULT_INVALID.
                        if (receive.IsCompleted)
                        {
                            try
                            {
                                RelayReply ok = await receive.ConfigureAwait(false);
                                // Gives the child up to 3 seconds to exit so its exit code can be
                                // attached; otherwise the reply is flagged for IT.
                                await Task.WhenAny(exitWait, Task.Delay(3000)).ConfigureAwait(false);
                                if (exitWait.Status == TaskStatus.RanToCompletion) ok.ChildExitCode = exitWait.Result; else { ok.Title = "需要 IT 協助"; ok.Summary += "\r\n提升程序尚未確認結束；不再次啟動安裝。"; }
                                return ok;
                            }
                            catch (Exception ex) { return Failure(sid, "CHILD_RESULT_INVALID", null, ex, null); }
                        }
                        // The stage is CHILD_EXIT_NO_RESULT only when the child's normal exit won
                        // the race and no reply followed within the grace period. A timeout, or a
                        // faulted exit wait followed by a timeout, gives CHILD_WAIT_TIMEOUT.
                        RelayReply bad = Failure(sid, first == exitWait ? "CHILD_EXIT_NO_RESULT" : "CHILD_WAIT_TIMEOUT", null, new InvalidOperationException(first == exitWait ? "提升程序已結束但沒有有效回覆；不能判定MSI是否啟動。" : "等候提升程序逾時；不終止程序、不重試；MSI狀態未知。"), null);
                        // Attaches the exit code when exit was observed; otherwise the summary
                        // records it as UNKNOWN.
                        if (exitWait.Status == TaskStatus.RanToCompletion) bad.ChildExitCode = exitWait.Result;
                        bad.Summary += "\r\n提升程序退出碼=" + (bad.ChildExitCode.HasValue ? bad.ChildExitCode.ToString() : "UNKNOWN");
                        return bad;
                    }
                }
            }
            catch (Exception ex) { return Failure(sid, "ELEVATION_CHANNEL", "\\\\.\\pipe\\SelravanLocalInfo-" + nonce, ex, started); }
        }
    }
}
