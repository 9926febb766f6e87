// Stand-in for System.DirectoryServices.AccountManagement, which Mono lacks.
// The accounts of this machine stand in for Windows' local accounts: users from /etc/passwd, groups from
// /etc/group, passwords checked against /etc/shadow with crypt(3). SIDs are derived from the machine id and
// uid/gid (machine SID S-1-5-21-a-b-c, rid uid*2+1000 for users and gid*2+1001 for groups; root, the built-in
// administrator, has rid 500).
// No domain can be reached: a Domain context throws PrincipalServerDownException.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine = 0, Domain = 1, ApplicationDirectory = 2 }

    public enum IdentityType { SamAccountName = 0, Name = 1, UserPrincipalName = 2, DistinguishedName = 3, Sid = 4, Guid = 5 }

    public class PrincipalException : SystemException
    {
        public PrincipalException(string message) : base(message) { }
    }

    public class PrincipalServerDownException : PrincipalException
    {
        public PrincipalServerDownException(string message) : base(message) { }
    }

    public class PrincipalOperationException : PrincipalException
    {
        public PrincipalOperationException(string message) : base(message) { }
    }

    public class PrincipalContext : IDisposable
    {
        public ContextType ContextType { get; private set; }
        public string Name { get; private set; }

        public PrincipalContext(ContextType contextType, string name) : this(contextType, name, null, null) { }

        /// <summary>
        /// userName and password are ignored: accounts are read from local files, not bound with
        /// these credentials.
        /// </summary>
        public PrincipalContext(ContextType contextType, string name, string userName, string password)
        {
            if (contextType != ContextType.Machine) throw new PrincipalServerDownException("The server could not be contacted: " + name);
            if (name != null && !string.Equals(name, Environment.MachineName, StringComparison.OrdinalIgnoreCase) && name != "localhost" && name != ".")
                throw new PrincipalServerDownException("The network path was not found: " + name);
            ContextType = contextType;
            Name = Environment.MachineName;
        }

        public bool ValidateCredentials(string userName, string password)
        {
            // Reading /etc/shadow needs root, so an unprivileged process gets an exception here
            // rather than false. The name is matched case-sensitively, while Windows account names
            // are not.
            if (string.IsNullOrEmpty(userName) || password == null) return false;
            string[] entry = LocalAccounts.ReadTable("/etc/shadow").FirstOrDefault(f => f[0] == userName);
            if (entry == null || entry.Length < 2 || entry[1].Length == 0 || entry[1][0] == '!' || entry[1][0] == '*') return false;
            IntPtr result = crypt(password, entry[1]);
            return result != IntPtr.Zero && Marshal.PtrToStringAnsi(result) == entry[1];
        }

        [DllImport("libcrypt.so.1")]
        private static extern IntPtr crypt(string key, string salt);

        public void Dispose() { }
    }

    public abstract class Principal : IDisposable
    {
        public PrincipalContext Context { get; internal set; }
        public string SamAccountName { get; internal set; }
        public string Name { get { return SamAccountName; } }
        public SecurityIdentifier Sid { get; internal set; }

        public static Principal FindByIdentity(PrincipalContext context, string identityValue)
        {
            // The first match wins, and users come before groups, so a user and a group sharing a
            // name yield the user. The real method throws MultipleMatchesException for several
            // matches.
            return LocalAccounts.All(context).FirstOrDefault(p => p.Matches(null, identityValue));
        }

        public static Principal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return LocalAccounts.All(context).FirstOrDefault(p => p.Matches(identityType, identityValue));
        }

        internal bool Matches(IdentityType? type, string value)
        {
            if (value == null) return false;
            if ((type == null || type == IdentityType.Sid) && string.Equals(Sid.Value, value, StringComparison.OrdinalIgnoreCase)) return true;
            if (type == IdentityType.Sid) return false;
            // Every identity type except Sid is compared with the account name after any backslash
            // prefix, so a Guid, distinguished name or UPN is looked up as a name here.
            string name = value.Contains('\\') ? value.Substring(value.IndexOf('\\') + 1) : value;
            return string.Equals(SamAccountName, name, StringComparison.OrdinalIgnoreCase);
        }

        internal abstract bool IsFilterOf(Principal p);

        public void Dispose() { }
    }

    public class UserPrincipal : Principal
    {
        internal int Gid;

        public UserPrincipal(PrincipalContext context) { Context = context; }

        internal override bool IsFilterOf(Principal p) { return p is UserPrincipal; }
    }

    public class GroupPrincipal : Principal
    {
        internal int Gid;
        internal string[] MemberNames = new string[0];

        public GroupPrincipal(PrincipalContext context) { Context = context; }

        public static new GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return LocalAccounts.All(context).OfType<GroupPrincipal>().FirstOrDefault(p => p.Matches(null, identityValue));
        }

        public PrincipalSearchResult<Principal> GetMembers()
        {
            return new PrincipalSearchResult<Principal>(Members);
        }

        public PrincipalCollection Members
        {
            get
            {
                return new PrincipalCollection(LocalAccounts.All(Context).OfType<UserPrincipal>()
                    .Where(u => u.Gid == Gid || MemberNames.Contains(u.SamAccountName)).Cast<Principal>().ToList());
            }
        }

        internal override bool IsFilterOf(Principal p) { return p is GroupPrincipal; }
    }

    public class PrincipalCollection : IEnumerable<Principal>
    {
        private readonly List<Principal> items;

        internal PrincipalCollection(List<Principal> items) { this.items = items; }

        public int Count { get { return items.Count; } }

        public bool Contains(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return items.Any(p => p.Matches(identityType, identityValue));
        }

        public IEnumerator<Principal> GetEnumerator() { return items.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly IEnumerable<T> items;

        internal PrincipalSearchResult(IEnumerable<T> items) { this.items = items; }

        public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public void Dispose() { }
    }

    public class PrincipalSearcher : IDisposable
    {
        private readonly Principal filter;

        public PrincipalSearcher(Principal queryFilter) { filter = queryFilter; }

        public PrincipalSearchResult<Principal> FindAll()
        {
            return new PrincipalSearchResult<Principal>(LocalAccounts.All(filter.Context).Where(p => filter.IsFilterOf(p)).ToList());
        }

        public void Dispose() { }
    }

    // この端末の /etc/passwd と /etc/group を読む
    internal static class LocalAccounts
    {
        internal static string[][] ReadTable(string path)
        {
            return File.ReadAllLines(path).Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => l.Split(':')).ToArray();
        }

        internal static string MachineSid()
        {
            string id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
            if (id.Length < 24) id = Environment.MachineName.GetHashCode().ToString("x8").PadRight(24, '0');
            return string.Format("S-1-5-21-{0}-{1}-{2}", Convert.ToUInt32(id.Substring(0, 8), 16),
                Convert.ToUInt32(id.Substring(8, 8), 16), Convert.ToUInt32(id.Substring(16, 8), 16));
        }

        internal static List<Principal> All(PrincipalContext context)
        {
            string machine = MachineSid();
            var list = new List<Principal>();
            foreach (string[] f in ReadTable("/etc/passwd").Where(f => f.Length > 3))
            {
                list.Add(new UserPrincipal(context) { SamAccountName = f[0], Gid = int.Parse(f[3]),
                    Sid = new SecurityIdentifier(machine + "-" + (f[2] == "0" ? 500 : long.Parse(f[2]) * 2 + 1000)) });
            }
            foreach (string[] f in ReadTable("/etc/group").Where(f => f.Length > 2))
            {
                list.Add(new GroupPrincipal(context) { SamAccountName = f[0], Gid = int.Parse(f[2]),
                    MemberNames = f.Length > 3 ? f[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[0],
                    Sid = new SecurityIdentifier(machine + "-" + (long.Parse(f[2]) * 2 + 1001)) });
            }
            return list;
        }
    }
}
