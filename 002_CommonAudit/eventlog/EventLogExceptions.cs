/*
 * Exceptions that carry details from event-log records. Two of them stand for service events 1105
 * and 1108, identified by their static EventType, and read their fields by position from the
 * record's Properties. The third reports a record that does not fit its target class and keeps
 * that record.
 */
using System;
using System.Diagnostics.Eventing.Reader;

namespace Common.eventlog {
	/// <summary>
	/// 自動バックアップ（イベントログサービスの1105）を検知した。LogFilePath がバックアップされたログ
	/// </summary>
	public class AutomaticBackupException : Exception {
		internal static readonly EventType EventType = new EventType { Id = 1105, Source = "Microsoft-Windows-Eventlog" };

		/// <summary>ログの種類（Security など）</summary>
		public string Channel { get; private set; }
		public string LogFilePath { get; private set; }

		public AutomaticBackupException(EventRecord rec)
			: base("イベントログが自動バックアップされました") {
			// Properties[0] holds the channel and [1] the backup file path; a record with fewer
			// properties leaves the missing ones null rather than throwing.
			Channel = rec.Properties.Count > 0 ? rec.Properties[0].Value.ToString() : null;
			LogFilePath = rec.Properties.Count > 1 ? rec.Properties[1].Value.ToString() : null;
		}
	}

	/// <summary>
	/// イベントログサービスがイベントを書き込めなかった記録（1108）
	/// </summary>
	public class EventWriteException : Exception {
		internal static readonly EventType EventType = new EventType { Id = 1108, Source = "Microsoft-Windows-Eventlog" };

		public DateTime TimeCreated { get; private set; }
		public string ErrorCode { get; private set; }

		public EventWriteException(EventRecord rec)
			: base("イベントログの出力エラー") {
			// A record without a creation time gets DateTime.MinValue instead of null.
			TimeCreated = rec.TimeCreated ?? DateTime.MinValue;
			ErrorCode = rec.Properties.Count > 0 ? rec.Properties[0].Value.ToString() : null;
		}
	}

	/// <summary>
	/// イベントログのデータが変換先のクラスに合わない
	/// </summary>
	public class EventPropertyException : Exception {
		public EventRecord Record { get; private set; }

		public EventPropertyException(EventRecord rec, string message)
			: base(message) {
			Record = rec;
		}
	}
}
