/*
 * Resolves which machine to manage and builds WMI, directory-service and account-management
 * connection objects for it. The static constructor queries the local Win32_ComputerSystem once
 * and caches two flags: whether this computer is part of a domain, and whether its DomainRole
 * marks it as a domain controller. Each instance fixes a target address when it is built, either
 * one the caller supplies or a default taken from the environment. The protected factory methods
 * all point at that address, so subclasses only choose which kind of connection they need.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;
using System.Management;

namespace Common
{
    public abstract class AbstScope
    {
        protected string LogonServerAddress
        {
            // Drops the first two characters of LOGONSERVER, so a value such as \\SRV1 becomes
            // SRV1 for use as a host name.
            get { return Environment.GetEnvironmentVariable("LOGONSERVER").Substring(2); }
        }
        protected string DomainServerAddress
        {
            get { return Environment.GetEnvironmentVariable("USERDNSDOMAIN"); }
        }
        protected bool IsDomain
        {
            // A null or empty USERDNSDOMAIN counts as a non-domain environment. This flag drives
            // both the default address and the connection type chosen below.
            get { return DomainServerAddress != null && !DomainServerAddress.Equals(""); }
        }

        /// <summary>
        /// Filled once by the static constructor and read only through the copying ComputerSystem
        /// property.
        /// </summary>
        private static Dictionary<string, bool> _ComputerSystem = null;

        static AbstScope()
        {
            // Runs once, before the type is first used. The searcher has no scope, so it queries
            // the local computer and not the instance address.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem"))
            {
                using (ManagementObjectCollection mmos = searcher.Get())
                {
                    _ComputerSystem = new Dictionary<string, bool>();
                    foreach (ManagementObject mo in mmos)
                    {
                        try
                        {
                            // roll is true only when DomainRole equals 4 or 5, and that flag is
                            // what IsDomainController returns.
                            bool roll = false;
                            ushort number1 = 4;
                            ushort number2 = 5;

                            if (number1.CompareTo(mo["DomainRole"]) == 0 ||
                                number2.CompareTo(mo["DomainRole"]) == 0)
                                roll = true;

                            _ComputerSystem.Add("DomainRole", roll);
                            _ComputerSystem.Add("partofdomain", (bool)mo["partofdomain"]);

                        }
                        finally
                        {
                            // Each WMI object is disposed even if reading one of its properties
                            // throws.
                            mo.Dispose();
                        }
                    }
                }
            }
        }
        public static bool IsDomainMember
        {
            get { return ComputerSystem["partofdomain"]; }
        }
        public static bool IsDomainController
        {
            get { return ComputerSystem["DomainRole"]; }
        }

        protected static Dictionary<string, bool> ComputerSystem
        {
            get
            {
                // Returns a copy, so callers can read or change it without touching the shared
                // cache.
                return new Dictionary<string, bool>(_ComputerSystem);
            }
        }
        private String adress = null;
        public AbstScope()
        {
            // In a domain the default target is the logon server, otherwise the local machine
            // name.
            adress = (IsDomain) ? LogonServerAddress : Environment.MachineName;
        }

        /// <summary>
        /// The parameterless constructor always runs first, so a null address keeps its default.
        /// </summary>
        public AbstScope(String adress)
            : this()
        {
            if (adress == null)
                return;

            this.adress = adress;
        }

        protected ManagementScope getMngScope()
        {
            // Default ConnectionOptions carry no user name, so WMI connects with the current
            // user's credentials.
            return getMngScope(new ConnectionOptions());
        }

        /// <summary>
        /// Builds a scope for root\CIMV2 on the instance address but does not connect it; callers
        /// connect explicitly or on first use.
        /// </summary>
        protected ManagementScope getMngScope(ConnectionOptions option)
        {
            ManagementPath mp = new ManagementPath();
            mp.Server = adress;
            mp.NamespacePath = @"root\CIMV2";

            ManagementScope mmScope = new ManagementScope(mp, option);

            return mmScope;
        }

        private static string ConcatenateNetworkPath(string serverName, string namespacePath)
        {
            if (serverName.EndsWith(@"\"))
            {
                if (namespacePath.StartsWith(@"\"))
                {
                    namespacePath = namespacePath.TrimStart(new char[] { '\\' });
                }
            }
            else if (namespacePath.StartsWith(@"\") == false)
            {
                return (serverName + @"\" + namespacePath);
            }
            return (serverName + namespacePath);
        }

        protected virtual DirectoryEntry getDirectoryEntry()
        {
            // Binds anonymously, with no user name or password.
            return getDirectoryEntry(null, null, AuthenticationTypes.Anonymous);
        }

        protected virtual DirectoryEntry getDirectoryEntry(string username, string passwd, AuthenticationTypes auth)
        {
            string connect = null;
            // Domain members that are not domain controllers bind over LDAP to the domain naming
            // context on the target. Every other case uses the WinNT provider on the target
            // machine.
            if (IsDomain && !IsDomainController)
            {

                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                string[] wk = DomainServerAddress.Split('.');
                foreach (string val in wk)
                {
                    builder.Append("DC=").Append(val).Append(",");
                }
                builder.Remove(builder.Length - 1, 1);// 末尾のカンマを除去

                connect = "LDAP://" + adress + @"/" + builder.ToString();
            }
            else
            {
                connect = "WinNT://" + adress;

            }


            return new DirectoryEntry(connect, username, passwd, auth);
        }

        protected virtual PrincipalContext getPrincipalContext()
        {
            PrincipalContext context = null;

            try
            {
                // Uses a domain context when USERDNSDOMAIN is set and a machine context otherwise,
                // both aimed at the instance address.
                ContextType contextType = (IsDomain) ? ContextType.Domain : ContextType.Machine;
                context = new PrincipalContext(contextType, adress);

            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // A COM failure from the constructor is rethrown as InvalidOperationException,
                // with the original kept as the inner exception.
                throw new InvalidOperationException("PrincipalContext取得失敗", ex);

            }
            return context;

        }
    }
}
