// Stand-in for Microsoft.VisualBasic, which Debian's Mono does not ship: the members that the project calls.
// FileIO.TextFieldParser reads delimited fields; a field in double quotes may hold delimiters, "" and line breaks,
// which are kept; an unquoted field is trimmed; blank lines are skipped. Devices.ComputerInfo answers from this
// machine: /etc/os-release and /proc/meminfo.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.VisualBasic.FileIO
{
    public enum FieldType { Delimited = 0, FixedWidth = 1 }

    public class MalformedLineException : Exception
    {
        public MalformedLineException(string message, long lineNumber) : base(message) { LineNumber = lineNumber; }

        public long LineNumber { get; private set; }
    }

    public class TextFieldParser : IDisposable
    {
        private readonly TextReader reader;
        private string[] delimiters = { "," };

        public TextFieldParser(Stream stream, Encoding defaultEncoding)
        {
            reader = new StreamReader(stream, defaultEncoding);
            LineNumber = 1;
        }

        /// <summary>
        /// ReadFields never reads this value, so the stub always splits on delimiters; the real
        /// parser reads fixed-width fields when this is FixedWidth.
        /// </summary>
        public FieldType TextFieldType { get; set; }

        /// <summary>The number of the next line to be read.</summary>
        public long LineNumber { get; private set; }

        public bool EndOfData
        {
            get
            {
                while (reader.Peek() == '\r' || reader.Peek() == '\n') readLine();
                return reader.Peek() < 0;
            }
        }

        public void SetDelimiters(params string[] delimiters)
        {
            this.delimiters = delimiters;
        }

        public string[] ReadFields()
        {
            if (EndOfData) return null;
            long first = LineNumber;
            string line = readLine();
            var fields = new List<string>();
            int pos = 0;
            while (true)
            {
                int start = pos;
                while (pos < line.Length && char.IsWhiteSpace(line[pos]) && !delimiterAt(line, pos)) pos++;
                if (pos < line.Length && line[pos] == '"')
                {
                    var field = new StringBuilder();
                    pos++;
                    while (true)
                    {
                        int quote = line.IndexOf('"', pos);
                        if (quote < 0)
                        {
                            field.Append(line, pos, line.Length - pos);
                            if (reader.Peek() < 0) throw new MalformedLineException("閉じていない引用符：" + first, first);
                            field.Append("\r\n");
                            line = readLine();
                            pos = 0;
                            continue;
                        }
                        field.Append(line, pos, quote - pos);
                        pos = quote + 1;
                        if (pos < line.Length && line[pos] == '"') { field.Append('"'); pos++; continue; }
                        break;
                    }
                    while (pos < line.Length && char.IsWhiteSpace(line[pos]) && !delimiterAt(line, pos)) pos++;
                    if (pos < line.Length && !delimiterAt(line, pos)) throw new MalformedLineException("引用符の後に文字があります：" + first, first);
                    fields.Add(field.ToString());
                }
                else
                {
                    pos = start;
                    while (pos < line.Length && !delimiterAt(line, pos)) pos++;
                    fields.Add(line.Substring(start, pos - start).Trim());
                }
                if (pos >= line.Length) return fields.ToArray();
                pos += delimiters.First(d => string.CompareOrdinal(line, pos, d, 0, d.Length) == 0).Length;
            }
        }

        private bool delimiterAt(string line, int pos)
        {
            return delimiters.Any(d => string.CompareOrdinal(line, pos, d, 0, d.Length) == 0);
        }

        private string readLine()
        {
            LineNumber++;
            return reader.ReadLine();
        }

        public void Close()
        {
            reader.Close();
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }
}

namespace Microsoft.VisualBasic.Devices
{
    public class ComputerInfo
    {
        public string OSFullName
        {
            get
            {
                // A missing /etc/os-release throws FileNotFoundException here. Only a file without
                // a PRETTY_NAME line falls back to Environment.OSVersion.
                string name = File.ReadAllLines("/etc/os-release").FirstOrDefault(l => l.StartsWith("PRETTY_NAME="));
                return name == null ? Environment.OSVersion.ToString() : name.Substring(12).Trim('"');
            }
        }

        public ulong TotalPhysicalMemory { get { return meminfo("MemTotal:"); } }

        public ulong AvailablePhysicalMemory { get { return meminfo("MemAvailable:"); } }

        private static ulong meminfo(string key)
        {
            // First throws when /proc/meminfo lacks the key, so a kernel without MemAvailable
            // makes AvailablePhysicalMemory throw. The kB figure times 1024 gives bytes, the unit
            // of the real properties.
            string line = File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith(key));
            return ulong.Parse(line.Substring(key.Length).Trim().Split(' ')[0]) * 1024;
        }
    }
}
