/*
 * Base class for event log beans. It holds four fixed columns: record id, creation time, level and
 * keywords. It fills them, plus the subclass's marked properties, from three sources: a classic
 * EventLogEntry, an EventRecord, or a string sequence. It can also flatten them back to strings.
 * The marked properties come from EventClassConverter's cache, so reloadCache must have registered
 * the runtime type first. ToList and setProperties(IEnumerator) use the same order, so one's
 * output can be read back by the other.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Reflection;
using System.Runtime.Serialization;


namespace Common.eventlog{
	/// <summary>
	/// 全てのイベントログ・クラスが保持しているべきテーブルです。
	/// </summary>
	[Serializable]
	[DataContract(Name="EventLogBase")]
	public abstract class EventLogBase {
		/// <summary>
		/// イベントログを出力するか調べます。
		/// </summary>
		/// <param name="filter">投入する時に使われるフィルター(配布先を表す。)</param>
		/// <returns>出力対象ならfalse。対象にしないものはtrueとしてください。</returns>
		public abstract bool IsExportExclusion(EventLogFilter filter);

		/// <summary>
		/// イベントログのIDを保持します。
		/// </summary>
		[DataMember]
		public virtual long event_record_id{get; set; }
		/// <summary>
		/// イベントログが発生した時刻を保持します。
		/// </summary>
		[DataMember]
		public virtual DateTime time_created{get; set; }
		/// <summary>
		/// イベントログのレベルを保持します。
		/// </summary>
		[DataMember]
		public virtual int level{get; set; }
		/// <summary>
		/// イベントログのキーワードを保持します。
		/// </summary>
		[DataMember]
		public virtual long keywords{get; set; }

		/// <summary>
		/// Getメソッドで作った属性リストとプロパティマップを取得します。
		/// </summary>
		/// <returns></returns>
		protected SortedList<EventLogPropAttribute, PropertyInfo> getPropInf() {
			// Null when the runtime type is not in the cache. The setProperties overloads then
			// fail when they read the list.
			return EventClassConverter.getPropList(this.GetType());
		}

		/// <summary>
		/// イベントログの情報を、引数で貰ったログから奪います。
		/// </summary>
		/// <param name="elog">変換対象のイベントログ</param>
		public void setProperties(System.Diagnostics.EventLogEntry elog) {
			this.event_record_id = elog.Index;																//RecNo
			this.time_created = elog.TimeGenerated;														//TimeGenerated
			switch (elog.EntryType) {																			//EntryType
				// Both audit types map to level 4 and differ only in the audit keyword. Error maps
				// to 2 and Warning to 3.
				case System.Diagnostics.EventLogEntryType.SuccessAudit://-->4 EventLog
					level = 4;
					keywords = (long)StandardEventKeywords.AuditSuccess;
					break;
				case System.Diagnostics.EventLogEntryType.FailureAudit://-->4 EventLog
					level = 4;
					keywords = (long)StandardEventKeywords.AuditFailure;
					break;
				case System.Diagnostics.EventLogEntryType.Error:
					level = 2;
					keywords = 0;
					break;
				case System.Diagnostics.EventLogEntryType.Information:
					level = 4;
					keywords = 0;
					break;
				case System.Diagnostics.EventLogEntryType.Warning:
					level = 3;
					keywords = 0;
					break;
			}
			// Values are matched by position, not by Number. With Numbers 3 and 7, the first
			// property gets ReplacementStrings[0] and the second gets ReplacementStrings[1].
			IList<PropertyInfo> list = getPropInf().Values;
			for (int i = 0; i < list.Count; i++) {
				list[i].SetValue(this, elog.ReplacementStrings[i]);
			}
		}

		/// <summary>
		/// イベントログの情報を、引数で貰ったログから奪います。
		/// </summary>
		/// <param name="elog">変換対象のイベントログ</param>
		public void setProperties(EventRecord elog) {
			this.event_record_id = (long)elog.RecordId;										//EventRecordID
			this.time_created  = (DateTime)elog.TimeCreated;							//TimeCreated
			this.level = (int)elog.Level;																	//Level
			this.keywords = (long)elog.Keywords;													//Keywords

			IList<PropertyInfo> list = getPropInf().Values;
			// A record must carry at least as many values as there are marked properties. Extra
			// values are ignored.
			if(list.Count > elog.Properties.Count) 
				throw new EventPropertyException(elog, string.Format("イベントログのデータ数({1})が想定しているもの({0})より少ないです。", list.Count, elog.Properties.Count));
			for (int i = 0; i < list.Count; i++) {
				// Every value is stored as its string form, so the marked properties must accept a
				// string.
				list[i].SetValue(this, elog.Properties[i].Value.ToString());
			}
		}

		/// <summary>
		/// イベントログから読み込んだテキスト情報を、変数に格納します。
		/// </summary>
		/// <param name="elog">変換対象のイベントログ</param>
		public void setProperties(System.Collections.Generic.IEnumerator<string> elog) {
			// Reads the fields in ToList's order: record id, time, level, keywords, then each
			// marked property in Number order.
			if (!elog.MoveNext()) throw new ArgumentException("event_record_id");
			// NumberStyles.Any also accepts signs, group separators and surrounding whitespace.
			event_record_id = long.Parse(elog.Current,System.Globalization.NumberStyles.Any);
			if (!elog.MoveNext()) throw new ArgumentException("time_created");
			time_created = DateTime.Parse(elog.Current);
			if (!elog.MoveNext()) throw new ArgumentException("level");
			level = int.Parse(elog.Current);
			if (!elog.MoveNext()) throw new ArgumentException("keywords");
			keywords = long.Parse(elog.Current,System.Globalization.NumberStyles.Any);

			SortedList<EventLogPropAttribute, PropertyInfo> list = getPropInf();
			foreach (KeyValuePair<EventLogPropAttribute, PropertyInfo> pairs in list) {
				// Running out of strings throws an ArgumentException named after the missing
				// property.
				if (!elog.MoveNext()) throw new ArgumentException(pairs.Key.Name);
				pairs.Value.SetValue(this,elog.Current);
			}
		}

		/// <summary>
		/// 各イベントログの追加処理
		/// </summary>
		/// <param name="dbm">データベースがつながっている管理クラス</param>
		/// <param name="obj">投入したEvent側から渡される引数</param>
		/// <returns>投入を中断するならfalseを指定</returns>
		public virtual bool setAdditionalData(DBManagerBase dbm, object obj) {
			// The base class never stops insertion. Subclasses return false to stop it.
			return true;
		}

		/// <summary>
		/// イベントログのデータを全て文字列にしてリストに返します。
		/// </summary>
		/// <returns>イベントログの値</returns>
		public virtual List<string> ToList() {
			List<string> dat = new List<string>();
			dat.Add(event_record_id.ToString());
			dat.Add(time_created.ToString("o"));
			dat.Add(level.ToString());
			dat.Add(keywords.ToString());
			SortedList<EventLogPropAttribute, PropertyInfo> list = getPropInf();
			foreach (KeyValuePair<EventLogPropAttribute, PropertyInfo> pairs in list) {
				object obj = pairs.Value.GetValue(this);
				// A null property becomes an empty string, which keeps the later values at their
				// positions.
				if (obj == null) dat.Add("");
				else dat.Add(obj.ToString());
			}
			return dat;
		}

		/// <summary>
		/// 文字列変換します
		/// </summary>
		/// <returns>dump文字列</returns>
		public override string ToString() {
			// Only the record id and the creation time are shown.
			return string.Format("rec_id={0}, create={1}", event_record_id, time_created.ToString("o"));
		}
	}
}
