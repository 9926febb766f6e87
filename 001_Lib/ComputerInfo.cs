/*
 * Reports the domain this machine is joined to through the netapi32 join-information call. From
 * that it derives whether the machine is in a domain, and the SID of that domain or of the local
 * machine. Each property call queries the system again and nothing is cached; DomainSID reads
 * DOMAIN_NAME and IsDomain more than once.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Common
{
    /// <summary>
    /// このコンピュータが属するドメインの情報
    /// </summary>
    public static class ComputerInfo
    {
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetGetJoinInformation(string server, out IntPtr name, out int status);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);
        /// <summary>所属ドメイン名（ワークグループではコンピュータ名）</summary>
        public static string DOMAIN_NAME
        {
            get
            {
                IntPtr name;
                int status;
                // A failed call returns the machine name with nothing to free. After a successful
                // call only a join status of 3 uses the returned name, and the buffer is freed
                // either way.
                if (NetGetJoinInformation(null, out name, out status) != 0)
                    return Environment.MachineName;
                try { return status == 3 ? Marshal.PtrToStringUni(name) : Environment.MachineName; }
                finally { NetApiBufferFree(name); }
            }
        }

        public static bool IsDomain
        {
            // True only when the join name differs from the machine name, ignoring case, so the
            // machine-name fallback above counts as not in a domain.
            get { return !string.Equals(DOMAIN_NAME, Environment.MachineName, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>所属ドメイン（ワークグループではこのコンピュータ）のSID</summary>
        public static SecurityIdentifier DomainSID
        {
            get
            {
                using (PrincipalContext context = new PrincipalContext(IsDomain ? ContextType.Domain : ContextType.Machine, DOMAIN_NAME))
                using (Principal user = Principal.FindByIdentity(context, IdentityType.SamAccountName, IsDomain ? Environment.MachineName + "$" : Environment.UserName))
                {
                    return user.Sid.AccountDomainSid;
                }
            }
        }
    }
}
