/*
 * Checks Windows SIDs against the well-known types, and checks user name and password pairs
 * against the local machine or a named domain.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;

namespace Common
{
    /// <summary>
    /// Windowsアカウントの確認
    /// </summary>
    public class WinAccountController
    {
        public bool isWellKnownSID(string sid)
        {
            // An invalid SID string throws from the SecurityIdentifier constructor before the loop
            // runs.
            SecurityIdentifier id = new SecurityIdentifier(sid);
            // Every WellKnownSidType is tried until one matches.
            foreach (WellKnownSidType type in Enum.GetValues(typeof(WellKnownSidType)))
            {
                if (id.IsWellKnown(type)) return true;
            }
            return false;
        }

        /// <summary>
        /// ユーザ名（ドメイン\ユーザ、ユーザ@ドメインも可）とパスワードでログオンできるか
        /// </summary>
        public bool loginCheck(string user, string passwd)
        {
            string[] ud = Utility.splitUserDomain(user);
            // The second element of the split is taken as the domain part. Null, "." or this
            // machine's name in any case selects the local account store; anything else selects
            // the named domain.
            bool isLocal = ud[1] == null || ud[1] == "." || string.Equals(ud[1], Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            using (PrincipalContext context = isLocal ? new PrincipalContext(ContextType.Machine, Environment.MachineName)
                : new PrincipalContext(ContextType.Domain, ud[1]))
            {
                return context.ValidateCredentials(ud[0], passwd);
            }
        }
    }
}
