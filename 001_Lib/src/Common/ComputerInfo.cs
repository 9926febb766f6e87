using System;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;

namespace Common
{
    /// <summary>
    /// このコンピュータが属するドメインの情報
    /// </summary>
    public static class ComputerInfo
    {
        /// <summary>所属ドメイン名（ワークグループではコンピュータ名）</summary>
        public static string DOMAIN_NAME
        {
            get { return Environment.UserDomainName; }
        }

        public static bool IsDomain
        {
            get { return !string.Equals(DOMAIN_NAME, Environment.MachineName, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>所属ドメイン（ワークグループではこのコンピュータ）のSID</summary>
        public static SecurityIdentifier DomainSID
        {
            get
            {
                using (PrincipalContext context = new PrincipalContext(IsDomain ? ContextType.Domain : ContextType.Machine, DOMAIN_NAME))
                using (Principal user = Principal.FindByIdentity(context, IdentityType.SamAccountName, Environment.UserName))
                {
                    return user.Sid.AccountDomainSid;
                }
            }
        }
    }
}
