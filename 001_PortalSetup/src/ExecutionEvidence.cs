using System;
using System.Diagnostics;
using System.Security.Principal;

namespace PortalSetup
{
    /// <summary>
    /// Who runs this process, against the original caller's SID. SameAccount and Elevated stay
    /// null when the identity cannot be read.
    /// </summary>
    public sealed class ExecutionEvidence
    {
        public string CallerSid, UserName, UserSid, Error;
        public bool? SameAccount, Elevated; public int ProcessId; public bool Is64BitProcess;
        /// <summary>
        /// Runs inside failure paths, so it never throws: a read that fails is kept in Error.
        /// </summary>
        public static ExecutionEvidence Read(string sid)
        {
            var e = new ExecutionEvidence { CallerSid = sid, Is64BitProcess = Environment.Is64BitProcess };
            try
            {
                using (var process = Process.GetCurrentProcess()) e.ProcessId = process.Id;
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    e.UserName = identity.Name; e.UserSid = identity.User.Value; e.SameAccount = e.UserSid == sid;
                    e.Elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception ex) { e.Error = ex.GetType().Name + "：" + ex.Message; }
            return e;
        }
    }
}
