// Stand-in for System.Diagnostics.Eventing.Reader (absent from Mono): Windows' event logs as files.
// The log named L is the file <dir>/L.xml, <dir> being the folder that the environment variable VVAULT_EVENTLOG_DIR
// names. The file holds events in Windows' event XML, as `wevtutil qe L /f:xml` writes them: <Event> elements one
// after another (or inside one root element). Records are identified by their EventRecordID: a bookmark holds it,
// a reader started from a bookmark reads the later records, and the watcher polls the file (every 500 ms) and raises
// the records with a higher id than the file held when it was enabled. Properties are the EventData Data values
// (or the children of UserData's element) in order; a value written as 0x... or {GUID} becomes the number or Guid
// that Windows returns for such typed data, the rest strings. Queries: "*" only.
// EventLogConfiguration reads <dir>/L.config.xml (defaults: 20 MB, Circular) and SaveChanges writes it.
// ExportLogAndMessages writes the events in the same XML form (no message files). A missing log file throws
// EventLogNotFoundException; a malformed one EventLogException.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName = 1, FilePath = 2 }

    public enum EventLogMode { Circular = 0, AutoBackup = 1, Retain = 2 }

    [Flags]
    public enum StandardEventKeywords : long
    {
        None = 0, ResponseTime = 0x1000000000000, WdiContext = 0x2000000000000, WdiDiagnostic = 0x4000000000000,
        Sqm = 0x8000000000000, AuditFailure = 0x10000000000000, AuditSuccess = 0x20000000000000,
        CorrelationHint2 = 0x40000000000000, EventLogClassic = 0x80000000000000
    }

    public class EventLogException : Exception
    {
        public EventLogException(string message) : base(message) { }
        public EventLogException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class EventLogNotFoundException : EventLogException
    {
        public EventLogNotFoundException(string message) : base(message) { }
    }

    [Serializable]
    public class EventBookmark
    {
        internal readonly long RecordId;

        internal EventBookmark(long recordId) { RecordId = recordId; }
    }

    public sealed class EventProperty
    {
        internal EventProperty(object value) { Value = value; }

        public object Value { get; private set; }
    }

    public class EventRecord : IDisposable
    {
        internal readonly XElement Xml;

        internal EventRecord(XElement xml)
        {
            XNamespace ns = EventLogFiles.Ns;
            Xml = xml;
            XElement system = xml.Element(ns + "System") ?? throw new FormatException("no System element");
            Id = (int?)system.Element(ns + "EventID") ?? throw new FormatException("no EventID");
            ProviderName = (string)system.Element(ns + "Provider")?.Attribute("Name");
            RecordId = (long?)system.Element(ns + "EventRecordID");
            Level = (byte?)(int?)system.Element(ns + "Level");
            string keywords = (string)system.Element(ns + "Keywords");
            if (keywords != null) Keywords = unchecked((long)ulong.Parse(keywords.Substring(2), NumberStyles.HexNumber));
            string time = (string)system.Element(ns + "TimeCreated")?.Attribute("SystemTime");
            // Windows writes up to 9 decimals; DateTime takes 7
            if (time != null) TimeCreated = DateTime.Parse(Regex.Replace(time, @"(\.\d{7})\d+", "$1"),
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime();
            XElement data = xml.Element(ns + "EventData") ?? xml.Element(ns + "UserData")?.Elements().FirstOrDefault();
            // Each value's type is guessed from its text alone. Decimal text such as "4624" stays
            // a string here, whereas Windows types every value by the event's template.
            Properties = (data == null ? new XElement[0] : data.Name == ns + "EventData" ? data.Elements(ns + "Data") : data.Elements())
                .Select(d => new EventProperty(TypedValue(d.Value))).ToList().AsReadOnly();
        }

        private static object TypedValue(string text)
        {
            ulong number;
            Guid guid;
            if (text.StartsWith("0x") && ulong.TryParse(text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out number)) return number;
            if (text.StartsWith("{") && Guid.TryParseExact(text, "B", out guid)) return guid;
            return text;
        }

        public int Id { get; private set; }
        public string ProviderName { get; private set; }
        public long? RecordId { get; private set; }
        public DateTime? TimeCreated { get; private set; }
        public byte? Level { get; private set; }
        public long? Keywords { get; private set; }
        public IList<EventProperty> Properties { get; private set; }
        public EventBookmark Bookmark { get { return new EventBookmark(RecordId.GetValueOrDefault()); } }

        public void Dispose() { }
    }

    public class EventLogQuery
    {
        internal readonly string Path;
        internal readonly PathType PathType;

        public EventLogQuery(string path, PathType pathType)
        {
            Path = path;
            PathType = pathType;
        }
    }

    public class EventLogReader : IDisposable
    {
        private readonly IEnumerator<EventRecord> records;

        public EventLogReader(EventLogQuery eventQuery, EventBookmark bookmark)
        {
            long after = bookmark == null ? long.MinValue : bookmark.RecordId;
            records = EventLogFiles.Read(eventQuery).Where(r => r.RecordId.GetValueOrDefault() > after).GetEnumerator();
        }

        public EventRecord ReadEvent() { return records.MoveNext() ? records.Current : null; }

        public void Dispose() { records.Dispose(); }
    }

    public sealed class EventRecordWrittenEventArgs : EventArgs
    {
        internal EventRecordWrittenEventArgs(EventRecord record, Exception exception)
        {
            EventRecord = record;
            EventException = exception;
        }

        public EventRecord EventRecord { get; private set; }
        public Exception EventException { get; private set; }
    }

    public class EventLogWatcher : IDisposable
    {
        /// <summary>
        /// Events are noticed only at the next poll, up to half a second after they are written,
        /// and only when the file's length or write time has changed. Windows delivers them by
        /// subscription.
        /// </summary>
        private const int PollMilliseconds = 500;
        private readonly EventLogQuery query;
        private readonly object sync = new object();
        private Timer timer;
        private long lastId;
        private string seenState, failedState;

        public EventLogWatcher(string path) { query = new EventLogQuery(path, PathType.LogName); }

        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

        public bool Enabled
        {
            get { return timer != null; }
            set
            {
                lock (sync)
                {
                    if (value == Enabled) return;
                    if (value)
                    {
                        seenState = FileState();
                        lastId = EventLogFiles.Read(query).Select(r => r.RecordId.GetValueOrDefault()).DefaultIfEmpty(long.MinValue).Max();
                        timer = new Timer(_ => Poll(), null, PollMilliseconds, Timeout.Infinite);
                    }
                    else
                    {
                        timer.Dispose();
                        timer = null;
                    }
                }
            }
        }

        private string FileState()
        {
            var file = new FileInfo(EventLogFiles.FilePath(query));
            return file.Exists ? file.Length + "/" + file.LastWriteTimeUtc.Ticks : "missing";
        }

        private void Poll()
        {
            string state = null;
            try
            {
                state = FileState();
                if (state != seenState)
                {
                    seenState = state;
                    foreach (EventRecord record in EventLogFiles.Read(query).Where(r => r.RecordId.GetValueOrDefault() > lastId))
                    {
                        lastId = record.RecordId.GetValueOrDefault();
                        Raise(new EventRecordWrittenEventArgs(record, null));
                    }
                }
                failedState = null;
            }
            catch (Exception e)
            {
                // the file may be half written: read it again at the next poll, and report it when it fails unchanged
                if (state == failedState) Raise(new EventRecordWrittenEventArgs(null, e));
                // After a failure has been reported, that file state counts as seen, so the same
                // broken file is neither read nor reported again until its length or write time
                // changes.
                seenState = state == failedState ? state : null;
                failedState = state;
            }
            finally
            {
                lock (sync) { if (timer != null) timer.Change(PollMilliseconds, Timeout.Infinite); }
            }
        }

        private void Raise(EventRecordWrittenEventArgs args)
        {
            EventHandler<EventRecordWrittenEventArgs> handler = EventRecordWritten;
            if (handler != null) handler(this, args);
        }

        public void Dispose() { Enabled = false; }
    }

    public class EventLogConfiguration : IDisposable
    {
        private readonly string settingsPath;

        public EventLogConfiguration(string logName)
        {
            LogFilePath = EventLogFiles.FilePath(new EventLogQuery(logName, PathType.LogName));
            if (!File.Exists(LogFilePath)) throw new EventLogNotFoundException("The event log was not found: " + LogFilePath);
            settingsPath = Path.Combine(Path.GetDirectoryName(LogFilePath), logName + ".config.xml");
            XElement settings = File.Exists(settingsPath) ? XElement.Load(settingsPath) : new XElement("EventLogConfiguration");
            // Nothing here applies these settings to the log file: SaveChanges only records them
            // in the .config.xml, while Windows enforces the size limit and mode on its log.
            MaximumSizeInBytes = (long?)settings.Element("MaximumSizeInBytes") ?? 20 * 1024 * 1024;
            LogMode = (EventLogMode)Enum.Parse(typeof(EventLogMode), (string)settings.Element("LogMode") ?? "Circular");
        }

        /// <summary>
        /// This is the stub's XML file under VVAULT_EVENTLOG_DIR, not a Windows .evtx path.
        /// </summary>
        public string LogFilePath { get; private set; }
        public long MaximumSizeInBytes { get; set; }
        public EventLogMode LogMode { get; set; }

        public void SaveChanges()
        {
            new XElement("EventLogConfiguration", new XElement("LogMode", LogMode), new XElement("MaximumSizeInBytes", MaximumSizeInBytes)).Save(settingsPath);
        }

        public void Dispose() { }
    }

    public class EventLogSession : IDisposable
    {
        /// <summary>
        /// tolerateQueryErrors and targetCultureInfo are ignored, and no message files are written
        /// beside the export.
        /// </summary>
        public void ExportLogAndMessages(string path, PathType pathType, string query, string targetFilePath, bool tolerateQueryErrors, CultureInfo targetCultureInfo)
        {
            if (query != null && query != "*") throw new NotSupportedException("The event-log stand-in takes only the query \"*\": " + query);
            IEnumerable<EventRecord> records = EventLogFiles.Read(new EventLogQuery(path, pathType));
            var settings = new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment, NewLineHandling = NewLineHandling.None,
                Encoding = new UTF8Encoding(false), CloseOutput = true };
            using (XmlWriter writer = XmlWriter.Create(new FileStream(targetFilePath, FileMode.CreateNew), settings))
            {
                foreach (EventRecord record in records)
                {
                    record.Xml.WriteTo(writer);
                    writer.WriteWhitespace(Environment.NewLine);
                }
            }
        }

        public void Dispose() { }
    }

    // イベントログのファイル: <VVAULT_EVENTLOG_DIR>/<ログ名>.xml
    internal static class EventLogFiles
    {
        internal const string DirVariable = "VVAULT_EVENTLOG_DIR";
        internal static readonly XNamespace Ns = "http://schemas.microsoft.com/win/2004/08/events/event";

        internal static string FilePath(EventLogQuery query)
        {
            if (query.PathType == PathType.FilePath) return query.Path;
            string dir = Environment.GetEnvironmentVariable(DirVariable);
            if (string.IsNullOrEmpty(dir)) throw new EventLogNotFoundException("The event log " + query.Path + " was not found: " + DirVariable + " is not set");
            return Path.Combine(dir, query.Path + ".xml");
        }

        // A missing log throws at once; the events are read as they are asked for.
        internal static IEnumerable<EventRecord> Read(EventLogQuery query)
        {
            string path = FilePath(query);
            if (!File.Exists(path)) throw new EventLogNotFoundException("The event log was not found: " + path);
            return Records(path);
        }

        private static IEnumerable<EventRecord> Records(string path)
        {
            // XmlTextReader without normalisation keeps the values' CR LF as Windows returns them
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new XmlTextReader(stream, XmlNodeType.Element, null) { Normalization = false, DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })
            {
                EventRecord record;
                while ((record = Next(reader, path)) != null) yield return record;
            }
        }

        private static EventRecord Next(XmlReader reader, string path)
        {
            try
            {
                bool atEvent = reader.NodeType == XmlNodeType.Element && reader.LocalName == "Event" && reader.NamespaceURI == Ns.NamespaceName;
                return atEvent || reader.ReadToFollowing("Event", Ns.NamespaceName) ? new EventRecord((XElement)XNode.ReadFrom(reader)) : null;
            }
            catch (Exception e) when (e is XmlException || e is FormatException || e is OverflowException)
            {
                throw new EventLogException("A malformed event in " + path + ": " + e.Message, e);
            }
        }
    }
}
