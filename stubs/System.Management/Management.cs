// Stand-in for System.Management (WMI), whose Mono build throws NotImplementedException.
// It answers, for this machine only (namespace root\cimv2), the Win32_* classes and properties that the code queries:
//   Win32_ComputerSystem         DomainRole (ushort) 2 "standalone server", PartOfDomain (bool) false: this machine is
//                                in no Windows domain (the AccountManagement stand-in reaches none either).
//   Win32_ComputerSystemProduct  IdentifyingNumber: /sys/class/dmi/id/product_serial, "" when absent or unreadable.
//                                UUID: /sys/class/dmi/id/product_uuid upper-cased; else /etc/machine-id written as a
//                                UUID; else FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF (Windows' answer without one).
//                                Both DMI files are readable by root only.
//   Win32_BIOS                   Version: OEM ID and OEM revision (hex) of the ACPI XSDT (or RSDT) header, which is what
//                                Windows shows ("VBOX   - 1"); /sys/firmware/acpi/tables is root only; "" without it.
//   Win32_BaseBoard              Version: /sys/class/dmi/id/board_version, "" without it.
//   Win32_OperatingSystem        Caption: PRETTY_NAME of /etc/os-release. WindowsDirectory: "/", the file system the OS
//                                is on. Name: "Caption|/|root device", Windows' "caption|windows dir|device" form.
//   Win32_LogicalDisk            one per mount point of a /dev device (and "/") in /proc/mounts: DeviceID is the mount
//                                point, VolumeSerialNumber the statvfs f_fsid as 16 hex digits (ext4 and btrfs derive
//                                it from the file system UUID).
//   Win32_UserAccount            the users of the AccountManagement stand-in (/etc/passwd, SIDs from /etc/machine-id
//                                and uid; root is the built-in administrator, rid 500): Name, SID, LocalAccount TRUE.
//   Win32_Service                by Name only: ProcessId is the MainPID of <Name>.service from `systemctl show`.
// Any other class (Win32_Share, Win32_LogicalShareSecuritySetting) throws ManagementException "Not supported": no SMB
// share is read, and no WMI method is run. A ManagementClass made in code (Win32_Ace, Win32_Trustee, ...) only holds
// the values set on it.
// WQL: SELECT * or SELECT p1, p2 FROM class [WHERE p op literal [AND ...]], op =, <>, != or LIKE ('%', '_');
// literals 'x' or "x" (backslash escapes), numbers, TRUE, FALSE, NULL. Names and string comparisons ignore case.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Unix.Native;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ConnectionOptions { }

    public class ObjectGetOptions { }

    public class InvokeMethodOptions { }

    public class ManagementPath
    {
        public ManagementPath() { }

        // [\\server][\namespace:]Class[.Key='value'[,Key2=...]]
        public ManagementPath(string path)
        {
            string rest = path ?? "";
            if (rest.StartsWith(@"\\"))
            {
                int end = rest.IndexOf('\\', 2);
                Server = end < 0 ? rest.Substring(2) : rest.Substring(2, end - 2);
                rest = end < 0 ? "" : rest.Substring(end);
            }
            int colon = rest.IndexOf(':');
            if (colon >= 0)
            {
                NamespacePath = rest.Substring(0, colon).TrimStart('\\');
                rest = rest.Substring(colon + 1);
            }
            int dot = rest.IndexOf('.');
            ClassName = dot < 0 ? rest : rest.Substring(0, dot);
            if (dot < 0) return;
            var t = Wql.Tokenize(rest.Substring(dot + 1));
            for (int i = 0; i < t.Count; i += 4)
            {
                if (i + 2 >= t.Count || t[i + 1].Text != "=" || (i + 3 < t.Count && t[i + 3].Text != ","))
                    throw new ManagementException("Invalid object path: " + path);
                Keys[t[i].Text] = Wql.Literal(t[i + 2]);
            }
        }

        public string Server { get; set; }
        public string NamespacePath { get; set; }
        internal string ClassName { get; private set; }
        internal Dictionary<string, object> Keys = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }

    public class ManagementScope
    {
        internal readonly ManagementPath Path;

        internal ManagementScope() : this(new ManagementPath(), null) { }

        public ManagementScope(ManagementPath path, ConnectionOptions options) { Path = path; }

        public void Connect() { ThisMachine.Check(Path); }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query) { QueryString = query; }

        internal string QueryString { get; private set; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(string queryString) : this(new ManagementScope(), new ObjectQuery(queryString)) { }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            scope.Connect();
            var wql = new Wql(query.QueryString);
            return new ManagementObjectCollection(ThisMachine.Instances(wql.ClassName).Where(wql.Matches)
                .Select(p => new ManagementObject(wql.ClassName, wql.Project(p), false)).ToList());
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }

        public int Count { get { return items.Count; } }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }

        public void Dispose() { }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value) { Name = name; Value = value; }

        internal string Name { get; private set; }
        public object Value { get; internal set; }
    }

    public class PropertyDataCollection
    {
        private readonly ManagementBaseObject owner;

        internal PropertyDataCollection(ManagementBaseObject owner) { this.owner = owner; }

        public PropertyData this[string propertyName] { get { return owner.Find(propertyName); } }
    }

    public class ManagementBaseObject : IDisposable
    {
        private Dictionary<string, PropertyData> values;
        private readonly bool open;

        internal ManagementBaseObject(string className, IDictionary<string, object> properties, bool open)
        {
            ClassName = className;
            this.open = open;
            if (properties != null) Load(properties);
        }

        internal string ClassName { get; private set; }

        internal void Load(IDictionary<string, object> properties)
        {
            values = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in properties) values[p.Key] = new PropertyData(p.Key, p.Value);
        }

        internal virtual void Bind() { }

        internal PropertyData Find(string propertyName)
        {
            if (values == null) Bind();
            PropertyData data;
            if (propertyName != null && values.TryGetValue(propertyName, out data)) return data;
            throw new ManagementException("Not found: " + ClassName + "." + propertyName);
        }

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
            set
            {
                if (values == null) Bind();
                if (open && !values.ContainsKey(propertyName)) values[propertyName] = new PropertyData(propertyName, value);
                else Find(propertyName).Value = value;
            }
        }

        public object GetPropertyValue(string propertyName) { return Find(propertyName).Value; }

        public PropertyDataCollection Properties { get { return new PropertyDataCollection(this); } }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly ManagementPath path;
        private readonly ManagementScope scope;

        public ManagementObject(string path) : this(new ManagementPath(path)) { }

        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : this(path) { this.scope = scope; }

        private ManagementObject(ManagementPath path) : base(path.ClassName, null, false) { this.path = path; }

        internal ManagementObject(string className, IDictionary<string, object> properties, bool open)
            : base(className, properties, open) { }

        internal override void Bind() { if (scope != null) scope.Connect(); Load(ThisMachine.Get(path)); }

        public ManagementBaseObject GetMethodParameters(string methodName) { throw ThisMachine.NoMethod(ClassName, methodName); }

        public object InvokeMethod(string methodName, object[] args) { throw ThisMachine.NoMethod(ClassName, methodName); }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            throw ThisMachine.NoMethod(ClassName, methodName);
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementPath path, ObjectGetOptions options) : this(null, path, options) { }

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
            : base(path.ClassName, new Dictionary<string, object>(), true) { }

        public ManagementObject CreateInstance() { return new ManagementObject(ClassName, new Dictionary<string, object>(), true); }
    }

    // WQL の SELECT 文と、オブジェクトパスのキー部分の字句
    internal class Wql
    {
        internal class Token
        {
            internal string Text;
            internal bool Quoted;
        }

        internal readonly string ClassName;
        private readonly List<string> selected;
        private readonly List<Tuple<string, string, object>> conditions = new List<Tuple<string, string, object>>();

        internal Wql(string text)
        {
            var t = Tokenize(text);
            int i = 0;
            Func<string, bool> next = w => i < t.Count && !t[i].Quoted && string.Equals(t[i].Text, w, StringComparison.OrdinalIgnoreCase) && ++i > 0;
            Func<string> name = () => i < t.Count && !t[i].Quoted && Regex.IsMatch(t[i].Text, @"^[A-Za-z_]\w*$") ? t[i++].Text : Invalid(text);
            if (!next("SELECT")) Invalid(text);
            if (!next("*"))
            {
                selected = new List<string> { name() };
                while (next(",")) selected.Add(name());
            }
            if (!next("FROM")) Invalid(text);
            ClassName = name();
            if (next("WHERE"))
            {
                do
                {
                    string property = name();
                    string op = i < t.Count && !t[i].Quoted ? t[i++].Text.ToUpperInvariant() : Invalid(text);
                    if (op != "=" && op != "<>" && op != "!=" && op != "LIKE" || i >= t.Count) Invalid(text);
                    conditions.Add(Tuple.Create(property, op, Literal(t[i++])));
                } while (next("AND"));
            }
            if (i != t.Count) Invalid(text);
        }

        private static string Invalid(string text) { throw new ManagementException("Invalid query: " + text); }

        internal static List<Token> Tokenize(string text)
        {
            var tokens = new List<Token>();
            for (int i = 0; i < text.Length;)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '\'' || c == '"')
                {
                    var sb = new StringBuilder();
                    for (i++; i < text.Length && text[i] != c; i++)
                        sb.Append(text[i] == '\\' && i + 1 < text.Length ? text[++i] : text[i]);
                    if (i++ >= text.Length) Invalid(text);
                    tokens.Add(new Token { Text = sb.ToString(), Quoted = true });
                    continue;
                }
                var m = Regex.Match(text.Substring(i), @"^(<>|!=|[A-Za-z0-9_.+-]+|.)");
                tokens.Add(new Token { Text = m.Value });
                i += m.Length;
            }
            return tokens;
        }

        internal static object Literal(Token token)
        {
            if (token.Quoted) return token.Text;
            switch (token.Text.ToUpperInvariant())
            {
                case "TRUE": return true;
                case "FALSE": return false;
                case "NULL": return null;
            }
            decimal number;
            if (decimal.TryParse(token.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return number;
            return Invalid(token.Text);
        }

        internal bool Matches(IDictionary<string, object> instance)
        {
            foreach (var c in conditions)
            {
                object value = Value(instance, c.Item1);
                bool hit = c.Item2 == "LIKE" ? value != null && c.Item3 is string && Like(Convert.ToString(value, CultureInfo.InvariantCulture), (string)c.Item3)
                    : Equal(value, c.Item3) == (c.Item2 == "=");
                if (!hit) return false;
            }
            return true;
        }

        internal IDictionary<string, object> Project(IDictionary<string, object> instance)
        {
            return selected == null ? instance : selected.ToDictionary(p => p, p => Value(instance, p), StringComparer.OrdinalIgnoreCase);
        }

        private object Value(IDictionary<string, object> instance, string property)
        {
            object value;
            if (!instance.TryGetValue(property, out value)) Invalid(property + " is not a property of " + ClassName);
            return value;
        }

        internal static bool Equal(object value, object literal)
        {
            if (value == null || literal == null) return value == literal;
            if (value is bool || literal is bool) return value.Equals(literal);
            if (literal is decimal && !(value is string)) return Convert.ToDecimal(value, CultureInfo.InvariantCulture) == (decimal)literal;
            return string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), Convert.ToString(literal, CultureInfo.InvariantCulture),
                StringComparison.OrdinalIgnoreCase);
        }

        private static bool Like(string value, string pattern)
        {
            string regex = string.Concat(pattern.Select(ch => ch == '%' ? ".*" : ch == '_' ? "." : Regex.Escape(ch.ToString())));
            return Regex.IsMatch(value, "^" + regex + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }

    // この端末の事実から Win32_* のインスタンスを作る
    internal static class ThisMachine
    {
        internal static void Check(ManagementPath path)
        {
            string server = path.Server;
            if (!string.IsNullOrEmpty(server) && server != "." && !server.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                && !server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                throw new ManagementException("Not supported: WMI of another machine (" + server + ")");
            string ns = (path.NamespacePath ?? "").Replace('/', '\\');
            if (ns != "" && !ns.Equals(@"root\cimv2", StringComparison.OrdinalIgnoreCase))
                throw new ManagementException("Invalid namespace: " + path.NamespacePath);
        }

        internal static Exception NoMethod(string className, string methodName)
        {
            return new ManagementException("Not supported: " + className + "." + methodName + " is not run on this machine");
        }

        internal static IEnumerable<IDictionary<string, object>> Instances(string className)
        {
            switch ((className ?? "").ToLowerInvariant())
            {
                case "win32_computersystem":
                    return new[] { Props("DomainRole", (ushort)2, "PartOfDomain", false) };
                case "win32_computersystemproduct":
                    return new[] { Props("IdentifyingNumber", Fact("/sys/class/dmi/id/product_serial") ?? "", "UUID", Uuid()) };
                case "win32_bios":
                    return new[] { Props("Version", AcpiOemVersion()) };
                case "win32_baseboard":
                    return new[] { Props("Version", Fact("/sys/class/dmi/id/board_version") ?? "") };
                case "win32_operatingsystem":
                    return new[] { OperatingSystem() };
                case "win32_logicaldisk":
                    return LogicalDisks();
                case "win32_useraccount":
                    return UserAccounts();
            }
            throw new ManagementException("Not supported: " + className + " is not answered on this machine");
        }

        internal static IDictionary<string, object> Get(ManagementPath path)
        {
            Check(path);
            object name;
            if (string.Equals(path.ClassName, "Win32_Service", StringComparison.OrdinalIgnoreCase) && path.Keys.TryGetValue("Name", out name))
                return Service(Convert.ToString(name, CultureInfo.InvariantCulture));
            var found = Instances(path.ClassName).FirstOrDefault(i => path.Keys.All(k => i.ContainsKey(k.Key) && Wql.Equal(i[k.Key], k.Value)));
            if (found == null) throw new ManagementException("Not found: " + path.ClassName);
            return found;
        }

        private static IDictionary<string, object> Props(params object[] nameValues)
        {
            var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < nameValues.Length; i += 2) d[(string)nameValues[i]] = nameValues[i + 1];
            return d;
        }

        private static byte[] Bytes(string path)
        {
            try { return File.ReadAllBytes(path); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        private static string Fact(string path)
        {
            byte[] b = Bytes(path);
            return b == null ? null : Encoding.UTF8.GetString(b).Trim();
        }

        private static string Uuid()
        {
            string uuid = Fact("/sys/class/dmi/id/product_uuid");
            if (!string.IsNullOrEmpty(uuid)) return uuid.ToUpperInvariant();
            Guid id;
            if (Guid.TryParseExact(Fact("/etc/machine-id") ?? "", "N", out id)) return id.ToString("D").ToUpperInvariant();
            return "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF";
        }

        private static string AcpiOemVersion()
        {
            foreach (string table in new[] { "XSDT", "RSDT" })
            {
                byte[] h = Bytes("/sys/firmware/acpi/tables/" + table);
                if (h != null && h.Length >= 28)
                    return Encoding.ASCII.GetString(h, 10, 6).Replace('\0', ' ') + " - " + BitConverter.ToUInt32(h, 24).ToString("X");
            }
            return "";
        }

        private static IDictionary<string, object> OperatingSystem()
        {
            var release = (Fact("/etc/os-release") ?? "").Split('\n').Select(l => l.Split(new[] { '=' }, 2)).Where(f => f.Length == 2)
                .GroupBy(f => f[0].Trim()).ToDictionary(g => g.Key, g => g.Last()[1].Trim().Trim('"', '\''));
            string caption;
            if (!release.TryGetValue("PRETTY_NAME", out caption) && !release.TryGetValue("NAME", out caption)) caption = "Linux";
            string device = Mounts().Where(m => m[1] == "/").Select(m => m[0]).LastOrDefault();
            return Props("Caption", caption, "Name", caption + "|/|" + device, "WindowsDirectory", "/");
        }

        // /proc/mounts: device, mount point, type (spaces are written \040)
        private static List<string[]> Mounts()
        {
            return (Fact("/proc/mounts") ?? "").Split('\n').Select(l => l.Split(' ')).Where(f => f.Length > 2)
                .Select(f => f.Take(3).Select(s => Regex.Replace(s, @"\\([0-7]{3})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 8)).ToString())).ToArray())
                .ToList();
        }

        private static IEnumerable<IDictionary<string, object>> LogicalDisks()
        {
            var points = Mounts().Where(m => m[0].StartsWith("/dev/") || m[1] == "/").Select(m => m[1]).Distinct().ToList();
            return points.Select(p =>
            {
                Statvfs st;
                string serial = Syscall.statvfs(p, out st) == 0 ? st.f_fsid.ToString("X16") : null;
                return Props("DeviceID", p, "VolumeSerialNumber", serial);
            }).ToList();
        }

        private static IEnumerable<IDictionary<string, object>> UserAccounts()
        {
            using (var context = new PrincipalContext(ContextType.Machine, null))
            using (var searcher = new PrincipalSearcher(new UserPrincipal(context)))
            {
                return searcher.FindAll().Select(p =>
                {
                    return Props("Name", p.SamAccountName, "SID", p.Sid.Value, "LocalAccount", true);
                }).ToList();
            }
        }

        private static IDictionary<string, object> Service(string name)
        {
            string unit = name.Contains(".") ? name : name + ".service";
            var psi = new ProcessStartInfo("systemctl", "show --property=LoadState --property=MainPID -- \"" + unit.Replace("\"", "\\\"") + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            string output, error;
            try
            {
                using (var process = Process.Start(psi))
                {
                    output = process.StandardOutput.ReadToEnd();
                    error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new ManagementException("Not supported: systemctl: " + error.Trim());
                }
            }
            catch (Win32Exception e)
            {
                throw new ManagementException("Not supported: systemctl: " + e.Message);
            }
            var show = output.Split('\n').Select(l => l.Split(new[] { '=' }, 2)).Where(f => f.Length == 2).ToDictionary(f => f[0], f => f[1].Trim());
            string pid;
            if (!show.TryGetValue("MainPID", out pid) || (show.ContainsKey("LoadState") && show["LoadState"] == "not-found"))
                throw new ManagementException("Not found: Win32_Service.Name='" + name + "'");
            return Props("Name", name, "ProcessId", uint.Parse(pid, CultureInfo.InvariantCulture));
        }
    }
}
