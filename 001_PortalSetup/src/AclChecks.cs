using System;
using System.Linq;
using System.Security.AccessControl;

namespace PortalSetup
{
    public static class AclChecks
    {
        /// <summary>
        /// SYSTEM, Administrators and TrustedInstaller: the only owners, and the only principals
        /// that may hold a write right.
        /// </summary>
        static readonly string[] Trusted = { "S-1-5-18", "S-1-5-32-544", "S-1-5-80-956008885-3418522649-1831038044-1850970231-3899410220" };
        const int GenericAll = 0x10000000, GenericWrite = 0x40000000;
        /// <summary>
        /// Carries the evidence of the broken rule up through any wrapping exception.
        /// </summary>
        sealed class AclFailure : InvalidOperationException { internal readonly AclEvidence Evidence; internal AclFailure(AclEvidence e, Exception inner) : base("ACL 不安全：" + e.Stage + " " + e.Path + " " + e.ErrorCode + (e.Principal == null ? "" : " " + e.Principal + " " + e.Rights), inner) { Evidence = e; } }
        /// <summary>
        /// An Allow ACE that applies to the object itself and grants any bit of writeMask, or
        /// GENERIC_ALL or GENERIC_WRITE, to a principal outside Trusted fails, as do another owner
        /// and a missing DACL.
        /// </summary>
        public static void Validate(string sddl, int writeMask, string target, string stage)
        {
            var e = new AclEvidence { Stage = stage, Path = target, Sddl = sddl };
            RawSecurityDescriptor d;
            try { d = new RawSecurityDescriptor(sddl); } catch (Exception ex) { e.ErrorCode = "ACL_UNREADABLE"; throw new AclFailure(e, ex); }
            if (d.Owner == null || !Trusted.Contains(d.Owner.Value)) { e.ErrorCode = "ACL_OWNER_UNTRUSTED"; e.Principal = d.Owner?.Value; throw new AclFailure(e, null); }
            if (d.DiscretionaryAcl == null) { e.ErrorCode = "ACL_DACL_MISSING"; throw new AclFailure(e, null); }
            foreach (var ace in d.DiscretionaryAcl.OfType<QualifiedAce>())
            {
                int granted = (ace.AccessMask & (GenericAll | GenericWrite)) != 0 ? ace.AccessMask | writeMask : ace.AccessMask;
                if (ace.AceQualifier != AceQualifier.AccessAllowed || (ace.AceFlags & AceFlags.InheritOnly) != 0 || (granted & writeMask) == 0 || Trusted.Contains(ace.SecurityIdentifier.Value)) continue;
                e.ErrorCode = "ACL_UNTRUSTED_WRITE"; e.Principal = ace.SecurityIdentifier.Value; e.Rights = "0x" + ace.AccessMask.ToString("X8");
                throw new AclFailure(e, null);
            }
        }
        /// <summary>
        /// Walks the InnerException chain for the evidence of an ACL failure; null when there is none.
        /// </summary>
        public static AclEvidence Find(Exception ex)
        {
            for (; ex != null; ex = ex.InnerException) if (ex is AclFailure failure) return failure.Evidence;
            return null;
        }
    }
}
