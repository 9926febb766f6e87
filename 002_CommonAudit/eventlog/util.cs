using System;
using System.Text;
using System.Diagnostics.Eventing.Reader;


namespace Common.eventlog {
	/// <summary>
	/// 監査ツールで定義されている文字列定数です。
	/// This class is based on https://docs.microsoft.com/en-us/windows/win32/secauthz/access-mask-format
	/// </summary>
	public class FilesystemAccessListString {
		/// <summary>ファイルを削除する権利/The right to delete the file</summary>
		public static readonly string Delete = "削除";
		/// <summary>The security descriptor for the file—such as access permissions and audit rules—without altering the mandatory integrity label.</summary>
		public static readonly string Read_CONTROL = "セキュリティ情報の読み取り";
		/// <summary>ファイル自身の編集に必要なセキュリティ要件の変更/Modify the security requirements needed to edit the file itself</summary>
		public static readonly string WRITE_DAC = "アクセス権の変更";
		/// <summary>ファイルの現在の所有者を表す値を別の値に変更/Change the value that represents the current owner of a file to another value</summary>
		public static readonly string WRITE_OWNER = "所有者の変更";
		/// <summary>カレントで進行中のオブジェクト同士のアクセス状態/Access status between objects currently in progress</summary>
		public static readonly string synchronize = "同期";
		/// <summary>セキュリティ システム/監査設定への読み書き</summary>
		public static readonly string ACCESS_SYS_SEC = "アクセス システム セキュリティ";
		/// <summary>許可元</summary>
		public static readonly string GrantedBy = "許可元";
		/// <summary>拒否元</summary>
		public static readonly string DeniedBy = "拒否元";
		/// <summary>拒否元Integrity Check</summary>
		public static readonly string DeniedByIntegrityPolicyCheck = "インテグリティポリシーのチェックで拒否されました";
		/// <summary>ImplictOwnerを含む</summary>
		public static readonly string GrantedByOwnership = "所有権によって許可されました";
		/// <summary>許可されていません</summary>
		public static readonly string NotGranted = "許可されていません";

		/// <summary>テキストファイルを開いた / Opened text file</summary>
		public static readonly string ReadData = "データの読み取り（または フォルダー一覧の読み取り）";
		/// <summary>テキストファイルに変更を保存した / Saved changes to a text file </summary>
		public static readonly string WriteData = "データの書き込み（または ファイルの追加）";
		/// <summary>テキストファイルの最後に追記した / Appended to the end of the text file</summary>
		public static readonly string AppendData = "データの追記（または サブフォルダーの追加 または パイプインスタンスの作成）";
		/// <summary>Read extended attributes</summary>
		public static readonly string ReadEA = "拡張属性の読み取り";
		/// <summary>Write extended attributes</summary>
		public static readonly string WriteEA = "拡張属性の書き込み";
		/// <summary>Execute/Scan</summary>
		public static readonly string Execute = "実行/スキャン";
		/// <summary>Delete child items</summary>
		public static readonly string DeleteChild = "子要素の削除";
		/// <summary>Read attributes</summary>
		public static readonly string ReadAttributes = "属性の読み取り";
		/// <summary>Write attributes</summary>
		public static readonly string WriteAttributes = "属性の書き込み";
	}

	public class AuditEventUtil{


		/// <summary>
		/// イベントログのキーワードから成功/失敗を判定して、文字列でかえします。
		/// </summary>
		/// <param name="keywords">イベントログのキーワード</param>
		/// <returns>キーワードに成功/失敗の情報があれば表示、無ければ数値で表示。</returns>
		public static string convertKeyWords(long keywords) {
			// The success bit is tested first, so a value carrying both audit bits is reported as
			// success. These are the AuditSuccess and AuditFailure bits of StandardEventKeywords.
			if ((keywords & 0x0020000000000000L) != 0) return "成功";
			else if ((keywords & 0x0010000000000000L) != 0) return "失敗";
			else {
				// When neither bit is set, the enum's own text is returned, which is the plain
				// number for values it has no name for.
				StandardEventKeywords k = (StandardEventKeywords)Enum.ToObject(typeof(StandardEventKeywords), keywords);
				return k.ToString();
			}
		}

		/// <summary>
		/// Token separators for access lists: CRLF, tab and space.
		/// </summary>
		static string[] splitcode = new string[] { "\r\n", "\t", " " };

		/// <summary>
		/// イベントログ：アクセスリストの変換
		/// https://docs.microsoft.com/en-us/windows/win32/secauthz/access-mask-format
		/// </summary>
		/// <param name="access">AccessList</param>
		/// <param name="ret">変換後の文字列</param>
		/// <returns>未知のエントリが有ったかどうか</returns>
		public static bool convertAccessList(string access, out string ret) {
			bool e = false;

			ret = "";
			if (access != null) {
				// Empty tokens are dropped, so runs of whitespace or an empty string yield no
				// entries.
				string[] arr = access.Split(splitcode, StringSplitOptions.RemoveEmptyEntries);

				StringBuilder sb = new StringBuilder();
				foreach (string s in arr) {
					// Drops the two leading characters and reads the rest as decimal, so "%%4416"
					// gives 4416, which is 0x1140. A token shorter than two characters, or with a
					// non-numeric remainder, throws.
					int id = int.Parse(s.Substring(2));

					// The case labels are written in hex but match the decimal number parsed
					// above; for example, 0x601 is 1537.
					switch (id) {
						case 0x601: //DELETE
							sb.Append(FilesystemAccessListString.Delete + ", ");
							break;
						case 0x602: //This access right can include a value from the Standard Access Rights group, as listed below.
							sb.Append(FilesystemAccessListString.Read_CONTROL + ", ");
							break;
						case 0x603: //This access right can include a value from the Standard Access Rights group, as listed below.
							sb.Append(FilesystemAccessListString.WRITE_DAC + ", ");
							break;
						case 0x604: //This access right can include a value from the Standard Access Rights group, as listed below.
							sb.Append(FilesystemAccessListString.WRITE_OWNER + ", ");
							break;
						case 0x605: //(When SynchronizeMask is specified with WaitForSingleObject, the thread enters an alertable wait state.)
							sb.Append(FilesystemAccessListString.synchronize + ", ");
							break;
						case 0x606: //アクセスシステムセキュリティ Specifies the right to get or set the SACL(System Access Control List) in the object's security descriptor. 
							sb.Append(FilesystemAccessListString.ACCESS_SYS_SEC + ", ");
							break;

						case 0x1140: //(%%4416)
							sb.Append(FilesystemAccessListString.ReadData + ", ");
							break;
						case 0x1141: //(WriteData!=Append Dataなので注意。Appendが終端への書き込み、WriteDataがランダム位置への上書きと思われる)
							sb.Append(FilesystemAccessListString.WriteData + ", ");
							break;
						case 0x1142: //(WriteData!=Append Dataなので注意。Appendが終端への書き込み、WriteDataがランダム位置への上書きと思われる)
							sb.Append(FilesystemAccessListString.AppendData + ", ");
							break;
						case 0x1143: //extend attribute
							sb.Append(FilesystemAccessListString.ReadEA + ", ");
							break;
						case 0x1144: //extend attribute
							sb.Append(FilesystemAccessListString.WriteEA + ", ");
							break;
						case 0x1145: //concret file:Execute, directory: Scan
							sb.Append(FilesystemAccessListString.Execute + ", ");
							break;
						case 0x1146: //(%%4422)
							sb.Append(FilesystemAccessListString.DeleteChild + ", ");
							break;
						case 0x1147: //(%%4423)
							sb.Append(FilesystemAccessListString.ReadAttributes + ", ");
							break;
						case 0x1148: //(%%4424)
							sb.Append(FilesystemAccessListString.WriteAttributes + ", ");
							break;

						default:
							// An unknown code is kept in the output with its original token and
							// makes the method return true.
							sb.AppendFormat("Unknown：{0}, ", s);
							e = true;
							break;
					}
				}
				// Removes the trailing ", " after the last entry, so "A, B, " becomes "A, B". With
				// no entries the result is "".
				ret = sb.Length >= 2 ? sb.Remove(sb.Length - 2, 2).ToString() : sb.ToString();
			}
			return e;
		}

		/// <summary>
		/// イベントログ：%%\d{4}を変換
		/// </summary>
		/// <param name="accessReason">変換対象の文字列</param>
		/// <param name="convertedAccessReason">変換後の文字列</param>
		public static void convertAccessReason(string accessReason, out string convertedAccessReason) {
			// A null input gives an empty string.
			convertedAccessReason = "";
			if (accessReason != null) {
				string acres = accessReason;

				// "%%" + 0x0601 concatenates the decimal value, so the pattern searched is
				// "%%1537". The IndexOf tests look at the original text, while each Replace works
				// on the running result.
				if (accessReason.IndexOf("%%" + 0x0601) >= 0) acres = acres.Replace("%%" + 0x0601, FilesystemAccessListString.Delete);					//削除
				if (accessReason.IndexOf("%%" + 0x0602) >= 0) acres = acres.Replace("%%" + 0x0602, FilesystemAccessListString.Read_CONTROL);    //セキュリティ情報の読み取り
				if (accessReason.IndexOf("%%" + 0x0603) >= 0) acres = acres.Replace("%%" + 0x0603, FilesystemAccessListString.WRITE_DAC);          //アクセス権限の変更
				if (accessReason.IndexOf("%%" + 0x0604) >= 0) acres = acres.Replace("%%" + 0x0604, FilesystemAccessListString.WRITE_OWNER);   //所有者の変更
				if (accessReason.IndexOf("%%" + 0x0605) >= 0) acres = acres.Replace("%%" + 0x0605, FilesystemAccessListString.synchronize);     //同期の使用
				if (accessReason.IndexOf("%%" + 0x0606) >= 0) acres = acres.Replace("%%" + 0x0606, FilesystemAccessListString.ACCESS_SYS_SEC);    //アクセス システム セキュリティ

				if (accessReason.IndexOf("%%" + 0x0709) >= 0) acres = acres.Replace("%%" + 0x0709, FilesystemAccessListString.GrantedBy);			//許可元
				if (accessReason.IndexOf("%%" + 0x070A) >= 0) acres = acres.Replace("%%" + 0x070A, FilesystemAccessListString.DeniedBy);			//拒否元
				if (accessReason.IndexOf("%%" + 0x070B) >= 0) acres = acres.Replace("%%" + 0x070B, FilesystemAccessListString.DeniedByIntegrityPolicyCheck);		//インテグリティポリシー
				if (accessReason.IndexOf("%%" + 0x070C) >= 0) acres = acres.Replace("%%" + 0x070C, FilesystemAccessListString.GrantedByOwnership);	//ImplicitOwner
				if (accessReason.IndexOf("%%" + 0x070D) >= 0) acres = acres.Replace("%%" + 0x070D, FilesystemAccessListString.NotGranted);			//許可されていません

				if (accessReason.IndexOf("%%" + 0x1140) >= 0) acres = acres.Replace("%%" + 0x1140, FilesystemAccessListString.ReadData);    //データの読み取り
				if (accessReason.IndexOf("%%" + 0x1141) >= 0) acres = acres.Replace("%%" + 0x1141, FilesystemAccessListString.WriteData);  //データの書き込み
				if (accessReason.IndexOf("%%" + 0x1142) >= 0) acres = acres.Replace("%%" + 0x1142, FilesystemAccessListString.AppendData);     //データの追記
				if (accessReason.IndexOf("%%" + 0x1143) >= 0) acres = acres.Replace("%%" + 0x1143, FilesystemAccessListString.ReadEA);  //拡張属性の読み取り
				if (accessReason.IndexOf("%%" + 0x1144) >= 0) acres = acres.Replace("%%" + 0x1144, FilesystemAccessListString.WriteEA);   //拡張属性の書き込み
				if (accessReason.IndexOf("%%" + 0x1145) >= 0) acres = acres.Replace("%%" + 0x1145, FilesystemAccessListString.Execute);   //実行（フォルダ走査権）
				if (accessReason.IndexOf("%%" + 0x1146) >= 0) acres = acres.Replace("%%" + 0x1146, FilesystemAccessListString.DeleteChild);	//子要素の削除
				if (accessReason.IndexOf("%%" + 0x1147) >= 0) acres = acres.Replace("%%" + 0x1147, FilesystemAccessListString.ReadAttributes);     //属性の読み取り
				if (accessReason.IndexOf("%%" + 0x1148) >= 0) acres = acres.Replace("%%" + 0x1148, FilesystemAccessListString.WriteAttributes);    //属性の書き込み

				// This local hides the class-level splitcode, so only CRLF separates lines here;
				// tabs and spaces stay inside each line.
				string[] splitcode = new string[]{"\r\n"};
				string[] r = acres.Split(splitcode,StringSplitOptions.RemoveEmptyEntries);
				for (int i = 0; i < r.Length; i++) {
					string s = r[i];
					// Strips every leading tab, so "\t\tGranted" becomes "Granted". Empty lines
					// were already dropped by the split.
					for (;s.IndexOf("\t") == 0;s = s.Substring(1)) {}
					convertedAccessReason += s;
					// Lines are rejoined with CRLF, with no trailing line break.
					if (i + 1 < r.Length) convertedAccessReason += "\r\n";
				}
			}
		}


	}
}
