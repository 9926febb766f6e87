/*
 * Static helpers for array and byte comparison, size and capacity arithmetic, reflection-based
 * property setting and copying, user and domain parsing, version lookup, JSON conversion and path
 * normalization. The only shared state is the JSON serializer settings made in the static
 * constructor, which objToJson and jsonToObj both use, so dates round-trip in one fixed format.
 * Each method stands alone and can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Security;
using System.Diagnostics;
using System.Management;
using System.Xml.Serialization;
using System.Reflection;

namespace Common
{
    public static class Utility
    {

        /// <summary>
        /// int[]配列同士を比較して、どちらが大きいかを返します
        /// </summary>
        /// <param name="i1">評価する値1</param>
        /// <param name="i2">評価する値2</param>
        /// <returns>i1(0) > i2(-1)、 i1(0) &lt; i2(1)、 i1(0)==i2(0)</returns>
        static public int Compare(int[] i1, int[] i2)
        {
            // Empty arrays are rejected in the same way as null.
            if (i1 == null || i1.Length == 0) throw new ArgumentNullException("i1");
            if (i2 == null || i2.Length == 0) throw new ArgumentNullException("i2");
            // Only the common prefix is compared, so {1,2} and {1,2,3} compare as equal (0).
            int len = i1.Length < i2.Length ? i1.Length : i2.Length;
            int ret = 0;
            for (int i = 0; i < len; i++)
            {
                decimal i1Item = new decimal(i1[i]);
                // The result is positive when i1 is larger at the first differing position: {1,5}
                // against {1,3} gives 1, and {1,2} against {1,4} gives -1.
                ret = i1Item.CompareTo(i2[i]);
                if (ret != 0)
                {
                    break;
                }
            }
            return ret;
        }


        static public bool BinaryEquals(byte[] b1, byte[] b2)
        {
            if (b1 == null) throw new ArgumentNullException("i1");
            if (b2 == null) throw new ArgumentNullException("i2");

            // Arrays of different lengths are unequal without comparing any bytes.
            if (b1.Length != b2.Length) return false;
            for (int i = 0; i < b1.Length; i++)
            {
                if (b1[i] != b2[i]) return false;
            }
            return true;
        }




        /// <summary>
        /// 10単位で切り上げ
        /// </summary>
        /// <param name="x">任意の浮動小数点数</param>
        /// <returns></returns>
        static public double ceilFunc(double x)
        {
            // Rounds up to a multiple of 10: 23 gives 30, 30 stays 30, and -15 gives -10.
            return Math.Ceiling(x / 10.0) * 10.0;
        }

        /// <summary>
        /// 適切な容量を計算して返却
        /// </summary>
        /// <param name="capa_input">入力容量</param>
        /// <param name="storage_size">ストレージ容量</param>
        /// <returns></returns>
        static public long getNewCapacity(long capa_input, long storage_size)
        {
            //10%
            long capa_min = (long)(storage_size * 0.10);
            //90%
            long capa_max = (long)(storage_size * 0.90);

            long capa_return = capa_input;

            // With storage 1000 the bounds are 100 and 900. An input of 0 or below gives 100, 950
            // gives 900, and 500 is returned unchanged.
            if (!(capa_input > 0))
            {
                capa_return = capa_min;

            }
            if (capa_input > capa_max)
            {
                capa_return = capa_max;
            }
            return capa_return;
        }

        /// <summary>
        /// ディクショナリのバリューで降順ソート
        /// </summary>
        /// <typeparam name="TKey">任意型部分１</typeparam>
        /// <typeparam name="TValue">任意型部分２</typeparam>
        /// <param name="dict">ディクショナリ</param>
        /// <returns></returns>
        static public List<KeyValuePair<TKey, TValue>> sortByValue<TKey, TValue>(IDictionary<TKey, TValue> dict) where TValue : IComparable<TValue>
        {
            List<KeyValuePair<TKey, TValue>> vals = new List<KeyValuePair<TKey, TValue>>(dict);

            // Compares kvp2 against kvp1, so the largest value comes first. List.Sort is not
            // stable, so entries with equal values may come out in any order.
            vals.Sort((kvp1, kvp2) =>
            {
                return kvp2.Value.CompareTo(kvp1.Value);
            });

            return vals;
        }


        /// <summary>
        /// Sizes under 1024 give 1024, sizes from 1024 to 511999 give the size itself (2000 gives
        /// 2000), and 512000 and above give 512000.
        /// </summary>
        static public int getBufSize(long fileSize)
        {
            //500KB
            if (1024 > fileSize)
            {
                return buf_size_min;
            }
            else if (512000 > fileSize)
            {
                return (int)fileSize;
            }
            else
            {
                return buf_size_max;
            }
        }

        /// <summary>
        /// プロパティ書式でセットする
        /// プロパティ名=プロパティ値
        /// </summary>
        /// <param name="propLine">設定</param>
        static public object setProp(object obj, string propLine)
        {
            // "Count = 5" sets Count to 5. Splitting on every '=' means "a=b=c" sets only "b".
            var param = propLine.Trim().Split('=');
            if (param.Length < 2) return obj;
            if (string.IsNullOrEmpty(param[1])) return obj;
            // A literal backslash-r-backslash-n sequence in the text becomes a real newline.
            param[1] = param[1].Trim().Replace("\\r\\n", Environment.NewLine);
            PropertyInfo prop = obj.GetType().GetProperty(param[0].Trim());
            if (prop == null) return obj;
            //NULL許容はバグ防止にUnderlyingTypeから直接変換
            if (prop.PropertyType.Name.IndexOf("Nullable") >= 0)
            {
                prop.SetValue(obj, Convert.ChangeType(param[1], Nullable.GetUnderlyingType(prop.PropertyType)), null);
            }
            else if (prop.PropertyType.BaseType.Equals(typeof(System.Enum)))
            {
                // Enum properties get the text converted to the enum's underlying integer type, so
                // numeric text such as "2" works, while a member name makes Convert.ChangeType
                // throw FormatException.
                prop.SetValue(obj, Convert.ChangeType(param[1], Enum.GetUnderlyingType(prop.PropertyType)), null);
            }
            else
            {
                prop.SetValue(obj, Convert.ChangeType(param[1], prop.PropertyType), null);
            }
            return obj;
        }


        /// <summary>
        /// 日付からTicksを指定桁表に切り捨てて日付に変換
        /// </summary>
        /// <param name="date">対象日付</param>
        /// <param name="digit">桁数</param>
        /// <returns>変換日時</returns>
        static public DateTime trimTicks(DateTime date, int digit)
        {
            if (digit > 9) throw new ArgumentOutOfRangeException("digitは8桁まで：" + digit);
            // Digit 7 divides by 10^7 ticks, one second, so the result is cut to whole seconds;
            // digit 4 cuts to whole milliseconds.
            int div = (int)Math.Pow(10, digit);
            long ticks = (long)Math.Truncate((decimal)(date.Ticks / div)) * div;
            return new DateTime(ticks, date.Kind);
        }

        /// <summary>
        /// ファイルサイズをフォーマットして返却
        /// </summary>
        /// <param name="fileSize">ファイルサイズ</param>
        /// <returns></returns>
        static public string ConvertUniSizetFromFileSize(long fileSize)
        {
            string retUniSizet = "";
            string[] uniSizet = { "KB", "MB", "GB", "TB" };
            // Starts in KB. For 1536000 bytes, 1500 KB is not below 1024, so the loop moves on to
            // 1.46 MB and outputs "1.5MB". 500 bytes gives "0.5KB".
            double tmpSize = fileSize / 1024.0;
            foreach (string size in uniSizet)
            {
                if ((tmpSize / 1024.0) < 1)
                {
                    tmpSize = Math.Round(tmpSize, 1, MidpointRounding.AwayFromZero);
                    retUniSizet = tmpSize.ToString("N1") + size;
                    break;
                }
                else
                {
                    // Anything at or above 1024 TB is still shown in TB.
                    if (size.Equals("TB"))
                    {
                        tmpSize = Math.Round(tmpSize, 1, MidpointRounding.AwayFromZero);
                        retUniSizet = tmpSize.ToString("N1") + size;
                        break;
                    }

                }
                tmpSize /= 1024.0;
            }
            return retUniSizet;
        }

        /// <summary>
        /// ユーザー名とドメインを分割する
        /// </summary>
        /// <param name="udn"></param>
        /// <returns></returns>
        static public string[] splitUserDomain(string udn)
        {
            string name = null;
            string domain = null;

            //ドメインユーザー
            if (udn.IndexOf("\\") >= 0)
            {
                string[] ud = udn.Split('\\');
                name = ud[1];
                domain = ud[0];
            }
            //ドメインユーザー
            else if (udn.IndexOf("@") >= 0)
            {
                string[] ud = udn.Split('@');
                name = ud[0];
                domain = ud[1];
            }
            else
            {
                //username指定
                name = udn;
            }
            return new string[] { name, domain };
        }

        public static int[] getCurrentVersion()
        {
            //バージョン取得
            FileVersionInfo e = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
            // Product version parts of the entry assembly's file, in the order Compare expects.
            return new int[] { e.ProductMajorPart, e.ProductMinorPart, e.ProductBuildPart, e.ProductPrivatePart };
        }


        /// <summary>
        /// プロパティ同士をコピィー
        /// </summary>
        /// <param name="from">コピー元</param>
        /// <param name="to">コピー先</param>
        static public void copyProps(object from, object to)
        {
            Type fromType = from.GetType();
            Type toType = to.GetType();
            PropertyInfo[] fromProps = fromType.GetProperties();
            foreach (PropertyInfo fromProp in fromProps)
            {
                // Properties are matched by name only. A target property with the same name but no
                // setter, or an incompatible type, makes SetValue throw.
                PropertyInfo toProp = toType.GetProperty(fromProp.Name);
                if (toProp == null)
                {
                    continue;
                }
                toProp.SetValue(to, fromProp.GetValue(from));
            }
        }

        static private DataContractJsonSerializerSettings dcjss;

        static Utility()
        {
            dcjss = new DataContractJsonSerializerSettings();
            // Seven fractional digits keep the full tick precision of DateTime in the JSON text.
            dcjss.DateTimeFormat = new DateTimeFormat("yyyy-MM-dd HH:mm:ss.fffffff");
        }


        //マジックナンバー
        private const int buf_size_max = 512000;
        private const int buf_size_min = 1024;

        /// <summary>
        /// オブジェクトをjsonの文字列で返します
        /// </summary>
        /// <param name="obj">ジェネリック型</param>
        /// <returns></returns>
        static public string objToJson(object obj)
        {
            MemoryStream ms = new MemoryStream();
            DataContractJsonSerializer tmp = new DataContractJsonSerializer(obj.GetType(), dcjss);
            tmp.WriteObject(ms, obj);
            // Rewinds the stream so the reader starts at the serialized text rather than its end.
            ms.Position = 0;
            StreamReader sr = new StreamReader(ms);
            return sr.ReadToEnd();
        }


        /// <summary>
        /// jsonの文字列をジェネリックにしてクラスに変換して返します
        /// </summary>
        /// <param name="jsonTxt">変換する文字列</param>
        /// <returns></returns>
        static public T jsonToObj<T>(string jsonTxt)
        {
            DataContractJsonSerializer tmp = new DataContractJsonSerializer(typeof(T), dcjss);
            MemoryStream ms = new MemoryStream();
            StreamWriter sw = new StreamWriter(ms);
            sw.Write(jsonTxt);
            sw.Flush();
            // Rewinds after flushing so the serializer reads from the first character.
            ms.Position = 0;

            return (T)tmp.ReadObject(ms);
        }


        /// <summary>
        /// パスを正規化します。
        /// “/./”や”/../”などが含まれているパスを絶対パスに変換します。
        /// </summary>
        /// <param name="path">パス</param>
        /// <returns>正規化されたパス（大文字小文字を区別しないWindowsでは大文字）</returns>
        public static string Normalize(string path)
        {
            // new Uri accepts only absolute paths or file URIs and throws UriFormatException for
            // relative ones. Trailing separators are removed, so "C:\a\.\b\..\c\" becomes
            // "C:\a\c".
            string full = Path.GetFullPath(new Uri(path).LocalPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // On Windows the result is uppercased, so paths that differ only in case compare
            // equal.
            return Path.DirectorySeparatorChar == '\\' ? full.ToUpperInvariant() : full;
        }
    }
}
