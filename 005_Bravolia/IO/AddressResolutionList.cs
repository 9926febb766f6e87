/*
 * Keeps a table that maps IP addresses to physical addresses taken from the output of arp -a, and
 * saves it to or restores it from a file with BinaryFormatter. load clears the table and refills
 * it by parsing each console message. getMacAddress answers from the table and records misses as
 * null entries. Serialization writes only the dictionary, and loading uses a binder that admits
 * only this class, strings and string-typed generic collections. File failures are logged and
 * swallowed, so loadFile returns null when it fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.RegularExpressions;
using Common;

namespace Bravolia.Audit.IO
{
	/// <summary>
	/// ARP表
	/// arp.exe -a で取得した物理アドレス情報を管理するクラス
	/// </summary>
	[Serializable]
	public class AddressResolutionList : ISerializable
	{
		#region properties
		/// <summary>
		/// logger
		/// </summary>
		private static ILogger logger = LogManager.GetLogger();
		
		/// <summary>
		/// mac list
		/// インスタンスを使い回す前提とするためキャッシュを保持する
		/// </summary>
		private Dictionary<string, string> maclist;
		#endregion

		#region constractor
		/// <summary>
		/// コンストラクタ
		/// </summary>
		public AddressResolutionList()
		{
			//
			// インスタンスを使いまわす前提とするためキャッシュを保持します
			//
			maclist = new Dictionary<string, string>();
		}

		/// <summary>
		/// デシリアライズコンストラクタ
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected AddressResolutionList(SerializationInfo info, StreamingContext context)
		{
			// Reads back the dictionary that GetObjectData stores under "maclist"; the two key
			// names must match.
			maclist = (Dictionary<string, string>) info.GetValue("maclist", typeof(Dictionary<string, string>));
		}
		#endregion

		#region ISerializable メンバ
		/// <summary>
		/// オブジェクトの値をシリアライズします
		/// </summary>
		/// <param name="info">シリアライズ情報保存先</param>
		/// <param name="context">転送先情報</param>
		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
            {
                throw new System.ArgumentNullException("info");
            }
			
			info.AddValue("maclist", maclist);
		}
		#endregion
		#region methods
		/// <summary>
		/// arp -a の情報を読み込む
		/// </summary>
		public void load()
		{
			// テーブルクリア
			maclist.Clear();

			// 情報取得
			using (var al = new ApplicationLauncher("arp", "-a"))
			{
				// 設定
				var error = new StringBuilder();
				al.IsConsoleRead = true;
				al.ConsoleMessageReceived += (ApplicationLauncher proc, string message, bool isError) =>
					{
						// エラー
						if (isError)
						{
							// Error output is collected apart from the table and is never parsed
							// as an entry.
							error.AppendLine(message);
							return;
						}

						// リスト分割
						var list = message.Split(" ".ToArray(), StringSplitOptions.RemoveEmptyEntries);

						// 物理アドレスがある場合はテーブルに登録
						if (list.Length > 1 && Regex.IsMatch(list[0], @"\d*\.\d*\.\d*\.\d*") && !maclist.ContainsKey(list[0])) maclist.Add(list[0], list[1]);
					};

				// 実行
				al.exec();
			}
		}

		/// <summary>
		/// ＩＰアドレスの物理アドレスを返す
		/// なければ、null としてテーブルに登録する
		/// </summary>
		/// <param name="ipAddr">ＩＰアドレス</param>
		/// <returns>見つからなければ null</returns>
		public string getMacAddress(string ipAddr)
		{
			try
			{
				return maclist[ipAddr];

			}
			catch (KeyNotFoundException)
			{
				// The miss is stored as null, so later lookups for this address return null
				// straight from the table without the exception, until load clears the table.
				maclist.Add(ipAddr, null);

				return null;
			}
		}
		#endregion

		#region static methods
		/// <summary>
		/// ファイルからロードする
		/// </summary>
		/// <param name="filePath">ファイルパス</param>
		/// <returns>アドレス解決リスト</returns>
		public static AddressResolutionList loadFile(string filePath)
		{
			// Stays null if the file is missing, cannot be read, or holds a type the binder
			// rejects.
			AddressResolutionList addrList = null;

			try
			{
				using (var fs = new FileStream(filePath, FileMode.Open))
				{
					var formatter = new BinaryFormatter();
					// The binder limits which types the stream may create during deserialization.
					formatter.Binder = new AddressListBinder();
					addrList = (AddressResolutionList) formatter.Deserialize(fs);
				}
			}
			catch (FileNotFoundException)
			{
			}
			catch (Exception ex)
			{
                // Other failures are logged, and the method still returns null rather than
                // throwing.
                logger.Warn("ARPテーブル読み込み失敗", ex);
			}

			return addrList;
		}

		/// <summary>
		/// 指定のファイルパスへ保存する
		/// </summary>
		/// <param name="filePath">ファイルパス</param>
		public void saveFile(string filePath)
		{
			try
			{
				// FileShare.Read lets others read the file while it is written; the 10 KB value is
				// the stream buffer size.
				using (var fs = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, 10 * 1024))
				{
					var formatter = new BinaryFormatter();
					formatter.Serialize(fs, this);

					fs.Close();
				}
			}
			catch (Exception ex)
			{
				// Save errors are only logged, so the caller is not told that the write failed.
				logger.Warn("ARPテーブル保存失敗", ex);
			}
		}
		#endregion

		#region inner class
		/// <summary>
		/// デシリアライズ可能な型をアドレス解決リストと
		/// 文字列のみを扱う汎用コレクションに限定する
		/// </summary>
		private sealed class AddressListBinder : SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				// The type is resolved from the stream's assembly and type names without throwing,
				// and a name that cannot be resolved is rejected.
				var type = Type.GetType(string.Format("{0}, {1}", typeName, assemblyName), false);
				if (type == null)
				{
					throw new SerializationException("許可されていない型です: " + typeName);
				}

				if (type == typeof(AddressResolutionList) || type == typeof(string)) return type;

				// For arrays the element type is checked, so KeyValuePair<string,string>[] passes.
				// All is true for an empty list, so a non-generic type of that namespace in the
				// core library would also pass.
				var element = type.IsArray ? type.GetElementType() : type;
				if (element.Assembly == typeof(object).Assembly
					&& element.Namespace == "System.Collections.Generic"
					&& element.GetGenericArguments().All(x => x == typeof(string)))
				{
					return type;
				}

				throw new SerializationException("許可されていない型です: " + typeName);
			}
		}
		#endregion
	}
}
