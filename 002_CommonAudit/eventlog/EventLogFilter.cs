using System;


namespace Common.eventlog {
	/// <summary>
	/// イベントログフィルタリングの設定を管理する部分です。
	/// </summary>
	[Serializable]
	public class EventLogFilter : IManagedSetting, XMLFile {
		/// <summary>
		/// フィルター名を保ちます。
		/// </summary>
		public string Key { get; set; }
		/// <summary>
		/// フィルター条件文字列。[Name][Tag][Condition][Value][;]
		/// </summary>
		public string[] Filters { get; set; }

		/// <summary>
		/// MemberwiseCloneを利用して中身を複製し、RaceCondition回避用の複製を戻り値に詰めます
		/// </summary>
		/// <returns>コピーされた変数</returns>
		public object copyObj() {
			// This is a shallow copy. The Filters array is shared with the original, so changing
			// its elements affects both.
			return MemberwiseClone();
		}
	}
}
