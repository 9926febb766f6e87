/*
 * Maps event log records to bean classes found by reflection. reloadCache scans an assembly for
 * classes marked with EventLogBeanAttribute and fills two static caches: one keyed by event Id and
 * source name that yields the class, and one per class listing its EventLogPropAttribute
 * properties in Number order. The convert overloads pick a class from these caches, create it with
 * its parameterless constructor and let EventLogBase.setProperties fill it. reloadCache must run
 * first, or every lookup finds nothing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Common.eventlog {
	/// <summary>
	/// イベントログに記載されている内容とカラム名を対応付けているクラス達のコレクションです。
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	public class EventLogBeanAttribute : Attribute {
		/// <summary>
		/// イベントログの名前を設定します。
		/// </summary>
		public string Name;
		/// <summary>
		/// The event Id and source pair that reloadCache uses as the key when it registers the
		/// marked class.
		/// </summary>
		internal EventType Type{ get; private set; }

		/// <summary>
		/// このイベントログが対象とするイベントのイベントIDとソース名を保管して新しいインスタンスを生成します。
		/// </summary>
		/// <param name="eid">イベントID</param>
		/// <param name="source">ソース名</param>
		public EventLogBeanAttribute(int eid, string source) {
			Type = new EventType() { Id = eid, Source = source };
		}
	}


	/// <summary>
	/// イベントログに書き込まれているフィールドとカラム名を対応付けているBeanが含むフィールドの属性です。
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, Inherited = true)]
	public class EventLogPropAttribute : Attribute {
		/// <summary>
		/// フィールドの名前を指定できます。省略した場合はフィールド名となります。
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// フィールド自体の値を保管する場所を指定します。
		/// </summary>
		public int Number { get; private set; }
		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="number"></param>
		public EventLogPropAttribute(int number) {
			// Number decides the position of this property among the class's properties, sorted
			// ascending. The values are used only for ordering, not as indexes.
			Number = number;
		}
	}


	/// <summary>
	/// Lookup key for the class cache: an event Id together with a provider or source name.
	/// </summary>
	struct EventType {
		public int Id;
		public string Source;

		public EventType(System.Diagnostics.Eventing.Reader.EventRecord rec) {
			Id = rec.Id;
			Source = rec.ProviderName;
		}
		public EventType(System.Diagnostics.EventLogEntry rec) {//old Event
			// Keeps only the low 30 bits of InstanceId. For example, 0x40001000 becomes Id 0x1000.
			Id = (int)(rec.InstanceId & 0x3FFFFFFF);
			Source = rec.Source;
		}
		/// <summary>
		/// Reads the Id first and the Source second. A missing item throws ArgumentException, and a
		/// non-numeric Id makes int.Parse throw.
		/// </summary>
		public EventType(IEnumerator<string> elog) {
			if (!elog.MoveNext()) throw new ArgumentException("Id");
			Id = int.Parse(elog.Current);
			if (!elog.MoveNext()) throw new ArgumentException("Source");
			Source = elog.Current;
		}

		/// <summary>
		/// Matches on the Id and an ordinal comparison of the source string.
		/// </summary>
		public bool Equals(EventType other) {
			return Id == other.Id && Source.Equals(other.Source);
		}
	}

	/// <summary>
	/// イベントログを変換する時に使用できます。
	/// </summary>
	public class EventClassConverter {
		private static Dictionary<EventType, Type> tmplist = new Dictionary<EventType,Type>();
		private static Dictionary<Type, SortedList<EventLogPropAttribute, PropertyInfo>> tmpProplist = new Dictionary<Type, SortedList<EventLogPropAttribute, PropertyInfo>>();

		/// <summary>
		/// 新しいAssemblyで上書きします。
		/// </summary>
		/// <param name="assr"></param>
		/// <exception cref="InvalidOperationException">Eventログの属性が見つからない場合の例外</exception>
		public static void reloadCache(Assembly assr) {
			tmplist.Clear();
			tmpProplist.Clear();
			Type[] types = assr.GetTypes();
			foreach (Type type in types) {
				EventLogBeanAttribute elbattr = (EventLogBeanAttribute)Attribute.GetCustomAttribute(type, typeof(EventLogBeanAttribute));
				if (elbattr != null) {
					if (!tmpProplist.ContainsKey(type)) tmpProplist.Add(type, new SortedList<EventLogPropAttribute, PropertyInfo>(new sortELP()));
					SortedList<EventLogPropAttribute, PropertyInfo> elogProplist = tmpProplist[type];

					foreach (PropertyInfo propi in type.GetProperties(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)) {
						EventLogPropAttribute attr = (EventLogPropAttribute)Attribute.GetCustomAttribute(propi, typeof(EventLogPropAttribute));
						if (attr == null) {
							continue;
						}
						// A null Name falls back to the property name. It is stored on the
						// attribute instance that becomes the list key, so getPropList callers see
						// it.
						if (attr.Name == null) attr.Name = propi.Name;
						elogProplist.Add(attr, propi);
					}
					// A second class with the same Id and Source throws ArgumentException here.
					tmplist.Add(elbattr.Type, type);
				}
			}
			// The caches were already cleared above, so an assembly with no marked classes leaves
			// them empty and throws.
			if (tmplist.Count == 0) throw new InvalidOperationException("EventLog属性を持つクラスが見つかりません。アセンブリが正しく読み込まれているか確認して下さい：" + assr.FullName);
		}

		private class sortELP : IComparer<EventLogPropAttribute> {
			public int Compare(EventLogPropAttribute x, EventLogPropAttribute y) {
				return x.Number.CompareTo(y.Number);
			}
		}


		/// <summary>
		/// イベントログを定義しているクラスへ変換して返します。
		/// </summary>
		/// <param name="rec">イベントログ</param>
		/// <returns>変換されたイベントログEventLogBeanクラス</returns>
		public static EventLogBase convert(System.Diagnostics.Eventing.Reader.EventRecord rec) {
			try {
				EventType ev = new EventType(rec);
				// Records matching these two special types are turned into exceptions before the
				// normal class lookup.
				if (AutomaticBackupException.EventType.Equals(ev)) throw new AutomaticBackupException(rec);
				if (EventWriteException.EventType.Equals(ev)) throw new EventWriteException(rec);
				// An unregistered Id and source pair throws KeyNotFoundException, which the catch
				// turns into a null result.
				Type type = tmplist[ev];
				EventLogBase elobject = (EventLogBase)(System.Activator.CreateInstance(type));
				elobject.setProperties(rec);
				return elobject;
			}
			catch (KeyNotFoundException) {
				return null;
			}
		}


		/// <summary>
		/// テキスト形式からイベントログを定義しているクラスへ変換して返します。
		/// </summary>
		/// <param name="dats">ログ化したい情報</param>
		/// <param name="elogTypeName">型の名前</param>
		/// <returns>変換されたイベントログEventLogBeanクラス</returns>
		public static EventLogBase convert(string elogTypeName, List<string> dats) {
			try {
				Type type=null;
				// Linear search by full type name. An unknown name throws ArgumentException
				// instead of returning null.
				foreach (Type subtype in tmplist.Values) {
					if (subtype.FullName.Equals(elogTypeName)) {
						type = subtype;
						break;
					}
				}
				if (type == null) throw new ArgumentException("イベントログ形式のクラスでは有りません：" + elogTypeName);
				EventLogBase elobject = (EventLogBase)(System.Activator.CreateInstance(type));
				elobject.setProperties(dats.GetEnumerator());
				return elobject;
			}
			catch (KeyNotFoundException) {
				return null;
			}
		}


		/// <summary>
		/// イベントログの項目を下のリストから取り出します。
		/// </summary>
		/// <param name="cls">イベントログ変換クラスの型</param>
		/// <returns>定義された属性を順序付きで並べたリスト</returns>
		public static SortedList<EventLogPropAttribute, PropertyInfo> getPropList(Type cls) {
			try {
				// Null means the type was not registered by the last reloadCache.
				return tmpProplist[cls];
			}
			catch (KeyNotFoundException) {
				return null;
			}
		}

		/// <summary>
		/// Assemblyから読み込んだイベントログを定義しているクラスのリストを返します。
		/// </summary>
		/// <returns></returns>
		public static List<Type> getAllTypes() {
			// Returns a copy, so callers cannot change the cache.
			return new List<Type>(tmplist.Values);
		}

	}
}
