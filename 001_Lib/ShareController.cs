/*
 * Manages Windows file shares through WMI against the scope returned by the inherited getMngScope,
 * and converts between WMI objects and the plain types ShareInf, DACL and ACE. Listing queries
 * Win32_Share, then makes one more WMI call per share to read its security descriptor from
 * win32_LogicalShareSecuritySetting. Creating a share calls the Win32_Share Create method without
 * any security, then applies the DACL in a separate SetShareInfo call. Every share-level return
 * code goes through checkShareResult, so a nonzero code becomes an exception. Shares can also be
 * read from a line-based Unicode *.shri2 text layout, or round-tripped through XmlSerializer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Management;
using System.Xml.Serialization;
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;

namespace Common
{
    /// <summary>
    /// 共有フォルダ(ファイル共有)の操作を提供します
    /// </summary>
    public class ShareController : AbstScope
    {
        public ShareController() : base() { }
        public ShareController(String adress) : base(adress) { }

        /// <summary>
        /// WQL文字列リテラル用に単一引用符をエスケープする
        /// </summary>
        /// <param name="value">値</param>
        /// <returns>エスケープ済みの値</returns>
        private static string escapeWql(string value)
        {
            // Backslashes are doubled before quotes are escaped. In the other order, the backslash
            // added in front of a quote would be doubled again. For example, O'Neil becomes
            // O\'Neil and C:\Data becomes C:\\Data.
            return (value == null) ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// 共有一覧を取得する
        /// </summary>
        /// <returns>共有一覧</returns>
        public List<ShareInf> getShareList()
        {
            // A null path leaves out the Path filter, so every share with Type=0 on the scope is
            // returned.
            return getShareList(null);
        }

        /// <summary>
        /// 共有一覧を取得する
        /// </summary>
        /// <param name="path">パス</param>
        /// <returns>共有一覧</returns>
        public List<ShareInf> getShareList(string path)
        {
            ObjectQuery query = null;
            // Type=0 limits the query to disk-drive shares, so other share types are not returned.
            string q = @"SELECT * FROM Win32_Share where Type=0";
            if (path != null && !path.Equals(""))
            {
                // The trailing % makes this a prefix match. For example, C:\Data also matches
                // C:\Data2 and C:\Data\Sub. An empty string is treated the same as null.
                q += " and Path Like '" + escapeWql(path) + "%'";
            }
            query = new ObjectQuery(q);

            ManagementScope mmScope = getMngScope();
            // The scope is connected before the searcher uses it. The same connected scope is then
            // passed to ShareInf.Get for the per-share security lookup.
            mmScope.Connect();

            List<ShareInf> ret = new List<ShareInf>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(mmScope, query))
            {
                ManagementObjectCollection mmos = searcher.Get();
                foreach (ManagementObject mo in mmos)
                {
                    // Each ShareInf.Get makes another WMI call for the DACL, so a listing of N
                    // shares costs N+1 queries.
                    ret.Add(ShareInf.Get(mo, mmScope));
                }
            }

            return ret;
        }

        /// <summary>
        /// 共有情報を標準出力に書き出す。
        /// </summary>
        /// <param name="path">パス</param>
        public void showShareList(string path)
        {
            List<ShareInf> list = getShareList(path);
            if (list.Count == 0)
            {
                Console.WriteLine("データが存在しません　" + path);
                return;
            }

            // The header shows 全て only for null. An empty path still lists every share, but the
            // header is blank.
            string q_path = (path == null) ? "全て" : path;

            Console.WriteLine("---------------　共有フォルダ一覧（{0}）　----------------", q_path);

            foreach (ShareInf inf in list)
            {
                Console.WriteLine(inf.ToString());
            }
            Console.WriteLine("-----------------------------------------------------------");
        }

        /// <summary>
        /// 共有を削除する
        /// </summary>
        /// <param name="shareName">共有名</param>
        public void deleteShare(string shareName)
        {
            // InvokeMethod returns an object. The unboxing cast to uint below requires the WMI
            // return value to be a boxed uint.
            object retVal = -1;
            ObjectQuery query = new ObjectQuery(@"SELECT * FROM Win32_Share where Type=0 and Name='" + escapeWql(shareName) + "'");
            ManagementScope mmScope = getMngScope();
            mmScope.Connect();

            ManagementObjectCollection mmos = null;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(mmScope, query))
            {
                mmos = searcher.Get();
            }
            // With more than one match, nothing is deleted and the call throws. With no match, the
            // loop does not run and the method returns without error.
            if (mmos.Count > 1)
                throw new InvalidOperationException("同じ名前の共有が複数存在しています");

            foreach (ManagementObject mo in mmos)
            {
                retVal = mo.InvokeMethod("Delete", new object[] { });
                checkShareResult((uint)retVal);
            }
        }

        /// <summary>
        /// 共有を作成する。
        /// </summary>
        /// <param name="share">共有</param>
        public void createShare(ShareInf share)
        {
            ManagementScope mmScope = getMngScope();

            // Create is invoked on the Win32_Share class, not on an instance, because the share
            // does not exist yet.
            ManagementObject mo = new ManagementClass(mmScope, new ManagementPath("Win32_Share"), null);
            ManagementBaseObject setup = mo.GetMethodParameters("Create");

            // パラメータ設定
            setup["Path"] = share.Path;
            setup["Name"] = share.Name;
            // Type 0 creates a disk-drive share, the same type that getShareList filters on.
            setup["Type"] = 0;
            // No security descriptor is passed here. Any DACL is applied afterwards through
            // setShareInfo, so the share briefly exists with default security between the two
            // calls.
            setup["Access"] = null;
            setup["MaximumAllowed"] = share.MaximumAllowed;
            setup["Description"] = share.Description;

            // 共有作成
            ManagementBaseObject retObj = mo.InvokeMethod("Create", setup, null);
            // The result is read from the ReturnValue out-parameter because this overload returns
            // an out-parameters object rather than the bare code.
            uint result = (uint)retObj.Properties["ReturnValue"].Value;
            checkShareResult(result);

            // 共有　DACL設定
            if (share.DACL != null)
            {
                // The DACL step is skipped entirely when the share carries none. If SetShareInfo
                // fails, the share already created is left in place and the exception propagates.
                setShareInfo(share.Name, null, share.Description, share.DACL);
            }
        }

        /// <summary>
        /// 共有情報を編集する。
        /// </summary>
        /// <param name="sharename">共有名</param>
        /// <param name="maximumAllowed">共有の最大数</param>
        /// <param name="description">説明</param>
        /// <param name="dacl">DACL</param>
        public void setShareInfo(string sharename, uint? maximumAllowed, string description, DACL dacl)
        {
            // Binds to the existing instance by its key path. The quotes in the name are escaped
            // so that the path literal stays well formed.
            ManagementObject share = new ManagementObject(getMngScope(),
                new ManagementPath(string.Format(@"Win32_Share.Name='{0}'", escapeWql(sharename))), null);

            // A null dacl is passed to SetShareInfo as a null Access argument.
            ManagementObject paramDacl = (dacl == null) ? null : dacl.convert();
            // The arguments are positional and follow the SetShareInfo parameter order:
            // MaximumAllowed, Description, Access.
            uint result = (uint)share.InvokeMethod("SetShareInfo", new object[] { maximumAllowed, description, paramDacl });
            checkShareResult(result);
        }

        /// <summary>
        /// 共有結果値チェック
        /// </summary>
        /// <param name="result">共有処理の結果</param>
        private void checkShareResult(uint result)
        {
            // Only 0 returns normally. Each known code maps to a specific exception type, and any
            // other code becomes a generic Exception that carries the number. For example, 42
            // gives "Unknown failure. code=42".
            switch (result)
            {
                case 0:
                    break;
                case 2: //アクセス拒絶
                    throw new UnauthorizedAccessException("Access Denied.");
                case 8: //原因不明のエラー
                    throw new Exception("Unknown failure.");
                case 9: //無効な名前
                    throw new ArgumentException("Invalid Name.");
                case 10: //無効なレベル
                    throw new ArgumentException("Invalid Level.");
                case 21: //無効なパラメータ
                    throw new ArgumentException("Invalid Parameter.");
                case 22: //共有が重複している
                    throw new InvalidOperationException("Duplicate Share.");
                case 23: //絶対パスを指定してください
                    throw new ArgumentException("Redirected Path.");
                case 24: //ディレクトリが無いです
                    throw new DirectoryNotFoundException("Unknown Device or Directory.");
                case 25: //ネットワーク名が見つかりません
                    throw new DirectoryNotFoundException("Net Name Not Found.");
                default: //不明なエラー
                    throw new Exception("Unknown failure. code=" + result);
            }

        }

        /// <summary>
        /// *.shri2からShareInfを取得する。
        /// </summary>
        /// <param name="stream">*.shri2のストリーム</param>
        /// <returns>ShareInfのリスト</returns>
        public List<ShareInf> getInfFromData(Stream stream)
        {
            // The reader assumes UTF-16 unless a byte-order mark says otherwise, and uses a 100 KB
            // buffer.
            StreamReader reader = new StreamReader(stream, Encoding.Unicode, true, 1024 * 100);

            String line = null;
            List<ShareInf> ret = new List<ShareInf>();
            ShareInf inf = null;
            // Only header lines beginning with [ are acted on. Other lines that are not consumed
            // by a header's fixed read count are ignored.
            while (reader.Peek() >= 0)
            {
                //1行づつ読み取る
                line = reader.ReadLine().Trim();
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }

                //行頭が[はクラス情報を示す
                if (line.StartsWith(@"["))
                {
                    // The check is > 0 rather than >= 0 because the class name always follows the
                    // leading [, so it cannot be at index 0.
                    if (line.IndexOf(@"Win32_Share") > 0)
                    {
                        inf = new ShareInf();
                        ret.Add(inf);
                        //クラスプロパティ取得
                        for (int i = 0; i < 5; i++)
                        {
                            // Exactly five following lines are read as properties, whatever they
                            // contain, so the file layout must keep that count.
                            Utility.setProp(inf, reader.ReadLine());
                        }
                    }
                    else if (line.IndexOf(@"Win32_SecurityDescriptor") > 0)
                    {
                        // This relies on a Win32_Share section having appeared earlier, because
                        // inf is only assigned there. A new descriptor replaces any earlier one
                        // for the same share.
                        inf.DACL = new DACL();
                        //クラスプロパティ取得
                        Utility.setProp(inf.DACL, reader.ReadLine());
                    }
                    else if (line.IndexOf(@"Win32_Ace") > 0)
                    {
                        //クラスプロパティ取得
                        object ace = new ACE();
                        // The struct is held as object and reassigned from each setProp return
                        // value. This way the ACE added below is whatever setProp hands back after
                        // all six lines.
                        for (int i = 0; i < 6; i++)
                        {
                            ace = Utility.setProp(ace, reader.ReadLine());
                        }
                        // The ACE is attached to the most recent share's DACL, so a
                        // Win32_SecurityDescriptor section must come before its Win32_Ace
                        // sections.
                        inf.DACL.AceArray.Add((ACE)ace);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// *.shri2からapiバージョンを取得する。
        /// </summary>
        /// <param name="stream">*.shri2のストリーム</param>
        /// <returns>apiバージョン</returns>
        /// <exception cref="ArgumentException">バージョン情報が無い場合</exception>
        public string getApiVer(Stream stream)
        {
            // Only the first line is read. It must contain [Version], and the rest of that line is
            // returned. For example, "[Version]2.1" gives "2.1".
            StreamReader reader = new StreamReader(stream, Encoding.Unicode);

            String line = reader.ReadLine();
            String ret = "";
            if (line.IndexOf("[Version]") >= 0)
            {
                ret = line.Replace("[Version]", "");
            }
            else
            {
                // This is thrown when the first line has no [Version] marker.
                throw new ArgumentException();
            }

            return ret;
        }

        /// <summary>
        /// アクセスマスク
        /// http://msdn.microsoft.com/ja-jp/library/cc245805.aspx
        /// http://msdn.microsoft.com/ja-jp/library/cc245500.aspx
        /// </summary>
        public enum AccessMask : uint
        {
            /// <summary>
            /// 読み取り専用
            /// </summary>
            READ = 1179817,
            /// <summary>
            /// 読み取りと書き込み
            /// </summary>
            CHANGE = 1245631,
            /// <summary>
            /// フルコントロール
            /// </summary>
            FULL = 2032127,
        }

        /// <summary>
        /// ACE構造体
        /// http://msdn.microsoft.com/en-us/library/aa394063.aspx
        /// </summary>
        [Serializable]
        public struct ACE
        {
            /// <summary>
            /// ユーザーSID
            /// </summary>
            public string UserSID
            {
                get;
                set;
            }
            /// <summary>
            /// アクセスマスク
            /// </summary>
            public AccessMask AccessMask
            {
                get;
                set;
            }
            public uint AceFlags
            {
                get;
                set;
            }
            public uint AceType
            {
                get;
                set;
            }

            /// <summary>
            /// WMIオブジェクトに変換
            /// </summary>
            /// <returns>WMIオブジェクト</returns>
            internal ManagementObject convert()
            {
                // The trustee is identified only by binary SID. The string form, such as S-1-5-…,
                // is parsed by SecurityIdentifier, which throws on malformed text.
                ManagementBaseObject win32Trustee = new ManagementClass(new ManagementPath("Win32_Trustee"), null).CreateInstance();
                var sid = new SecurityIdentifier(this.UserSID);
                byte[] bArray = new byte[sid.BinaryLength];
                sid.GetBinaryForm(bArray, 0);
                win32Trustee["SID"] = bArray;

                // The ACE is built as a Win32_Ace object so that it can be embedded in the DACL
                // array that DACL.convert sets on the descriptor.
                var ace = new ManagementClass(new ManagementPath("Win32_Ace"), null);
                // The enum is cast back to uint because WMI expects the raw mask.
                ace["AccessMask"] = (uint)this.AccessMask;
                ace["AceFlags"] = this.AceFlags;
                ace["AceType"] = this.AceType;
                ace["Trustee"] = win32Trustee;

                return ace;
            }

            /// <summary>
            /// WMIオブジェクトからACEを作成する
            /// </summary>
            /// <param name="mbo">WMIオブジェクト</param>
            /// <returns>ACE</returns>
            internal static ACE Get(ManagementBaseObject mbo)
            {

                //Win32_ACE値取得
                var ace = new ACE();

                // Enum.ToObject accepts any mask value, including ones not among READ, CHANGE or
                // FULL. Such values keep their number and print as that number in ToString.
                ace.AccessMask = (AccessMask)(Enum.ToObject(typeof(AccessMask), mbo["AccessMask"]));
                ace.AceFlags = Convert.ToUInt32(mbo["AceFlags"]);   //継承レベル
                ace.AceType = Convert.ToUInt32(mbo["AceType"]);

                //Win32_Trustee
                var trustee = (ManagementBaseObject)mbo["Trustee"];
                // Only the trustee's SID string is kept. Name and domain are not read, so convert
                // later rebuilds the trustee from the SID alone.
                ace.UserSID = trustee["SIDString"].ToString();      //アカウント

                return ace;
            }

            /// <summary>
            /// インスタンスの文字列表現を返します。
            /// </summary>
            /// <returns>インスタンスの文字列表現</returns>
            public override string ToString()
            {
                // The output keeps a trailing ", " after AceType. DACL.ToString prints one of
                // these per line inside its braces.
                return string.Format(@"UserSID={0}, AccessMask={1}, AceFlags={2}, AceType={3}, "
                    , UserSID, this.AccessMask, AceFlags, AceType);

            }
        }

        /// <summary>
        /// SECURITY_DESCRIPTOR
        /// http://msdn.microsoft.com/en-us/library/ms704795.aspx
        /// http://msdn.microsoft.com/en-us/library/ms684325.aspx
        /// </summary>
        [Serializable]
        public class DACL
        {
            /// <summary>
            /// 制御フラグ　予約
            /// </summary>
            public uint ControlFlags
            {
                get;
                set;
            }
            /// <summary>
            /// ACEリスト
            /// </summary>
            public List<ACE> AceArray
            {
                get;
                set;
            }

            /// <summary>
            /// コンストラクタ
            /// </summary>
            public DACL()
            {
                AceArray = new List<ACE>();
                // This is the default for a newly built DACL. DACL.Get overwrites it with the
                // value read from the share's descriptor.
                ControlFlags = 0x0004;
            }

            /// <summary>
            /// WMIオブジェクトに変換
            /// </summary>
            /// <returns>WMIオブジェクト</returns>
            internal ManagementObject convert()
            {
                ManagementObject win32SecurityDescriptor = new ManagementClass(new ManagementPath("Win32_SecurityDescriptor"), null);
                win32SecurityDescriptor["ControlFlags"] = ControlFlags;

                // AceArray can be null, for example after assignment from outside, so it is
                // replaced by an empty list. The descriptor then carries an empty DACL array.
                if (AceArray == null)
                {
                    AceArray = new List<ACE>();
                }

                ManagementObject[] wmiAces = new ManagementObject[AceArray.Count];
                for (int i = 0; i < AceArray.Count; i++)
                {
                    // The ACEs keep their list order in the WMI array.
                    wmiAces[i] = AceArray[i].convert();
                }
                win32SecurityDescriptor["DACL"] = wmiAces;

                return win32SecurityDescriptor;
            }

            /// <summary>
            /// インスタンスの文字列表現を返します。
            /// </summary>
            /// <returns>インスタンスの文字列表現</returns>
            public override string ToString()
            {
                var sb = new StringBuilder();
                sb.AppendFormat("ControlFlags={0}", ControlFlags);
                sb.AppendLine();
                // For example, two ACEs give "ControlFlags=4", then "AceArray{", then one
                // tab-indented line per ACE, then a closing brace with no newline after it.
                sb.AppendLine("AceArray{");
                foreach (var ace in AceArray)
                {
                    sb.Append("\t").AppendLine(ace.ToString());
                }
                sb.Append("}");
                return sb.ToString();
            }

            /// <summary>
            /// 共有のセキュリティ記述子からDACLを作成する
            /// </summary>
            /// <param name="scope">共有のあるホストのスコープ</param>
            /// <param name="shareName">共有名</param>
            /// <returns>DACL</returns>
            internal static DACL Get(ManagementScope scope, string shareName)
            {
                ManagementObject share = new ManagementObject(scope,
                    new ManagementPath(string.Format(@"win32_LogicalShareSecuritySetting.Name='{0}'", escapeWql(shareName))), null);
                // GetSecurityDescriptor takes no inputs. The descriptor and the return code come
                // back together in outParams.
                ManagementBaseObject outParams = share.InvokeMethod("GetSecurityDescriptor", null, null);

                //戻り値チェック
                uint result = (uint)outParams.Properties["ReturnValue"].Value;
                // These codes come from GetSecurityDescriptor, not share creation, so the mapping
                // differs from checkShareResult. Here 2 and 9 are reported as
                // InvalidOperationException.
                switch (result)
                {
                    case 0:
                        break;
                    case 2: //アクセス拒絶
                        throw new InvalidOperationException("The user does not have access to the requested information.");
                    case 8: //原因不明のエラー
                        throw new Exception("Unknown failure.");
                    case 9: //アクセス権不足
                        throw new InvalidOperationException("The user does not have adequate privileges.");
                    case 21: //無効なパラメータ
                        throw new ArgumentException("The specified parameter is not valid.");
                    default:
                        throw new Exception("Unknown failure. code=" + result);
                }

                ManagementBaseObject descriptor = (ManagementBaseObject)outParams.Properties["Descriptor"].Value;

                //ControlFlags
                var dacl = new DACL();
                dacl.ControlFlags = Convert.ToUInt32(descriptor["ControlFlags"]);

                //Win32_ACE値取得
                var objAces = (ManagementBaseObject[])descriptor["DACL"];
                dacl.AceArray = new List<ACE>(objAces.Length);

                for (int i = 0; i < objAces.Length; i++)
                {
                    dacl.AceArray.Add(ACE.Get(objAces[i]));
                }

                return dacl;
            }
        }

        /// <summary>
        /// Win32_Share構造体
        /// http://msdn.microsoft.com/en-us/library/aa394435.aspx
        /// </summary>
        [Serializable]
        public class ShareInf
        {
            /// <summary>
            /// 共有名
            /// </summary>
            public string Name
            {
                get;
                set;
            }
            /// <summary>
            /// 説明
            /// </summary>
            public string Description
            {
                get;
                set;
            }
            /// <summary>
            /// パス
            /// </summary>
            public string Path
            {
                get;
                set;
            }
            /// <summary>
            /// 共有許可される最大数
            /// </summary>
            public uint? MaximumAllowed
            {
                get;
                set;
            }
            /// <summary>
            /// DACL
            /// </summary>
            public DACL DACL
            {
                get;
                set;
            }

            /// <summary>
            /// WMIオブジェクトから共有情報を作成する。
            /// </summary>
            /// <param name="mo">WMIオブジェクト</param>
            /// <param name="scope">moを取得したスコープ</param>
            /// <returns>共有情報</returns>
            internal static ShareInf Get(ManagementObject mo, ManagementScope scope)
            {
                ShareInf ret = new ShareInf();
                ret.Name = mo["Name"].ToString();
                ret.Description = mo["Description"].ToString();
                ret.Path = mo["Path"].ToString();
                // The nullable cast keeps a null MaximumAllowed as null instead of failing.
                ret.MaximumAllowed = (uint?)mo["MaximumAllowed"];
                // The scope must be the one that mo came from, so that the security lookup goes to
                // the same host.
                ret.DACL = DACL.Get(scope, ret.Name);
                return ret;
            }

            /// <summary>
            /// XMLから共有情報を生成
            /// </summary>
            /// <param name="text">XML</param>
            /// <returns>共有情報</returns>
            public static ShareInf Get(string text)
            {
                // A null argument is rejected explicitly, not left to XmlSerializer. Malformed XML
                // still throws from Deserialize.
                if (text == null) throw new ArgumentNullException("text");
                using (StringReader reader = new StringReader(text))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(ShareInf));
                    return (ShareInf)serializer.Deserialize(reader);
                }
            }
            /// <summary>
            /// XMLへ出力
            /// </summary>
            /// <returns>XML</returns>
            public string ToXML()
            {
                string ret = null;
                using (StringWriter sw = new StringWriter())
                {
                    // this.GetType() is used, so a derived instance would be serialized as its own
                    // type.
                    XmlSerializer serializer = new XmlSerializer(this.GetType());
                    serializer.Serialize(sw, this);
                    // Closing a StringWriter does not discard its buffer, so ToString still
                    // returns the full XML afterwards.
                    sw.Close();
                    ret = sw.ToString();
                }
                return ret;
            }

            /// <summary>
            /// インスタンスの文字列表現を返します。
            /// </summary>
            /// <returns>インスタンスの文字列表現</returns>
            public override string ToString()
            {
                var sb = new StringBuilder();
                sb.AppendFormat("Name={0}", Name).AppendLine();
                sb.AppendFormat("Path={0}", Path).AppendLine();
                sb.AppendFormat("Description={0}", Description).AppendLine();
                sb.AppendFormat("MaximumAllowed={0}", MaximumAllowed).AppendLine();

                sb.AppendLine("DACL=DACL{");
                // Each newline inside the DACL text gets a tab after it, so every line of the DACL
                // block is indented one level under "DACL=DACL{".
                sb.Append("\t").AppendLine(this.DACL.ToString().Replace(Environment.NewLine, Environment.NewLine + "\t"));
                sb.AppendLine("}");
                return sb.ToString();
            }

        }

    }

}
