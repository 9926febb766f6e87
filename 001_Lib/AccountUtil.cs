/*
 * Turns a SID into a readable account name for a given server. An account SID is first looked up
 * in that machine's local account store and returned as the context name, a backslash and the
 * SamAccountName. Other SIDs, or ones that lookup does not find, go to the system translation. Any
 * exception along the way yields the plain SID string.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;

namespace Common
{
    public static class AccountUtil
    {
        /// <summary>
        /// SIDをサーバ上の「ドメイン\アカウント名」にする。解決できなければSIDの文字列
        /// </summary>
        public static string getAccountNameStr(string serverName, SecurityIdentifier sid)
        {
            try
            {
                if (sid.IsAccountSid())
                {
                    using (PrincipalContext context = new PrincipalContext(ContextType.Machine, serverName))
                    using (Principal account = Principal.FindByIdentity(context, IdentityType.Sid, sid.Value))
                    {
                        if (account != null) return context.Name + "\\" + account.SamAccountName;
                    }
                }
                return sid.Translate(typeof(NTAccount)).Value;
            }
            catch (Exception)
            {
                return sid.Value;
            }
        }
    }
}
