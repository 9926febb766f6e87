/*
 * Helpers for license handling. Machine identifiers come from WMI properties or from the output of
 * a supplied VBScript, and each is reduced to a 32-character lowercase MD5 hex string.
 * getNodeIdType lets marker files next to the entry assembly choose which hardware values feed the
 * identifier. loadData decodes and verifies a signed license from an LData's store, checks that
 * the signer chains to a given root certificate, then decrypts and parses the content as XML for
 * getLicenseProperty to query. encodeData and decodeData move binary data to and from framed
 * Base64 text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Text;
using System.Xml;

namespace Common.license
{
    public class Utils
    {
        private static readonly ILogger logger = LogManager.GetLogger();

        public static string getSystemCheckSumString()
        {
            return null;
        }

        /// <summary>
        /// システム情報の取得方式を取得する
        /// </summary>
        /// <returns></returns>
        public static int getNodeIdType()
        {
            // Returns 1 when node_type1 exists beside the entry assembly, else 2 when only
            // node_type2 exists, else 0. With both files present, node_type1 wins because the loop
            // stops at the first match. Without an entry assembly the result is 0.
            int nodeIdType = 0;

            Assembly myAssembly = Assembly.GetEntryAssembly();
            if (myAssembly == null) return nodeIdType;

            var myPath = myAssembly.Location;
            var fileinfo = new FileInfo(myPath);

            var dlldir = fileinfo.DirectoryName;

            var files = new string[] { "\\node_type1", "\\node_type2" };
            for (int i = 0; i < files.Length; i++)
            {
                var file = files[i];
                // Both names begin with a backslash, so plain concatenation yields a path inside
                // the assembly's directory.
                var info = new FileInfo(dlldir + file);
                if (info.Exists)
                {
                    nodeIdType = i + 1;
                    break;
                }
            }
            return nodeIdType;
        }

        /// <summary>
        /// SIDの情報より、唯一無二なID情報を表す
        /// </summary>
        /// <returns></returns>
        public static string getUniqueNodeStringBySID()
        {
            // Uses the first local account whose upper-cased SID starts with "S-1-5-21-" and ends
            // with "-500", and hashes that SID. If no account matches, the key is empty and every
            // such machine gets the same result.
            var sb = new StringBuilder();
            using (ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_UserAccount Where LocalAccount = TRUE "))
            {
                using (ManagementObjectCollection managementObjectCollection = mos.Get())
                {
                    foreach (ManagementObject obj in managementObjectCollection)
                    {
                        string SID = ((string)obj["SID"]).ToUpper();

                        if (SID.StartsWith("S-1-5-21-") && SID.EndsWith("-500") )
                        {
                            sb.Append(SID);
                            break;
                        }
                    }
                }
            }
            var key = sb.ToString();

            var md5 = new MD5CryptoServiceProvider();
            byte[] data = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
            var sb2 = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                // Each of the 16 MD5 bytes becomes two lowercase hex digits, for example 0x0a
                // gives "0a", giving 32 characters in all.
                sb2.AppendFormat("{0:x2}", data[i]);
            }
            var retStr = sb2.ToString();
            return retStr;
        }

        /// <summary>
        /// VolumeSerialString を取得する
        /// </summary>
        /// <returns></returns>
        public static string getUniqueNodeString3()
        {
            // Finds the logical disk holding the Windows directory by matching its device ID as a
            // prefix, for example "C:" against "C:\Windows", and hashes that volume's serial
            // number.
            var sb = new StringBuilder();

            // C:¥windows のドライブを見つける。
            string windowsDirectory = null;
            // Only the first operating system instance is read.
            ManagementObjectSearcher osSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem ");
            ManagementObjectCollection osCollection = osSearcher.Get();
            foreach (ManagementObject os in osCollection)
            {
                windowsDirectory = (string)os["WindowsDirectory"];
                break;
            }

            ManagementObjectSearcher logDiskSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDisk ");
            ManagementObjectCollection logDiskCollection = logDiskSearcher.Get();
            foreach (ManagementObject logDisk in logDiskCollection)
            {
                string deviceId = (string)logDisk["DeviceID"];
                if (deviceId != null && windowsDirectory.StartsWith(deviceId))
                {
                    var type = getNodeIdType();
                    // With a node_type1 or node_type2 marker present, no serial is appended, so
                    // the identifier no longer depends on the disk.
                    if (type == 0 || type == 3)
                    {
                        try
                        {
                            sb.AppendLine("VLID=" + logDisk["VolumeSerialNumber"]?.ToString());
                        }
                        catch (Exception e) { }
                    }

                    // Stops at the first matching disk, whether or not a serial was appended.
                    break;
                }
            } //foreach
            var key = sb.ToString();

            var md5 = new MD5CryptoServiceProvider();
            byte[] data = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
            var sb2 = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                sb2.AppendFormat("{0:x2}", data[i]);
            }

            var retStr = sb2.ToString();

            return retStr;
        }

        /// <summary>
        /// Win32_ComputerSystemProduct の情報を返却する
        /// </summary>
        /// <returns></returns>
        public static string getUniqueNodeString2()
        {
            // Hashes "ID=" and "UUID=" lines built from every Win32_ComputerSystemProduct
            // instance. Marker type 1 keeps only the ID line, type 2 only the UUID line, and type
            // 0 both. A property that fails to read is skipped, and a null value leaves nothing
            // after "=".
            var sb = new StringBuilder();
            ManagementObjectSearcher computerSystemSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystemProduct ");
            ManagementObjectCollection computerSystemCollection = computerSystemSearcher.Get();
            foreach (ManagementObject computerSystem in computerSystemCollection)
            {
                // getNodeIdType checks the file system again for each instance.
                var type = getNodeIdType();
                if (type == 0 || type == 1)
                {
                    try
                    {
                        sb.AppendLine("ID=" + computerSystem["IdentifyingNumber"]?.ToString());
                    }
                    catch (Exception e) { }
                }

                if (type == 0 || type == 2)
                {
                    try
                    {
                        sb.AppendLine("UUID=" + computerSystem["UUID"]?.ToString());
                    }
                    catch (Exception e) { }
                }
            }
            var key = sb.ToString();

            var md5 = new MD5CryptoServiceProvider();
            byte[] data = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(key));
            var sb2 = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                sb2.AppendFormat("{0:x2}", data[i]);
            }

            var retStr = sb2.ToString();
            return retStr;
        }

        /// <summary>
        /// vbsスクリプトより、一意な情報を返却する。
        /// </summary>
        /// <param name="script"></param>
        /// <returns></returns>
        public static string getUniqueNodeString(byte[] script)
        {
            // Writes the script bytes to a temporary file and runs it through the command
            // interpreter with cscript. It returns the MD5 hex of everything the script prints, so
            // the identifier is defined entirely by the script's output.
            ProcessStartInfo psi = new ProcessStartInfo();

            // ファイル名にシステム環境変数を含む
            psi.FileName = Environment.GetEnvironmentVariable("ComSpec");

            // シェル機能を使用しない
            psi.RedirectStandardInput = false;
            psi.RedirectStandardOutput = true;
            psi.UseShellExecute = false;

            //ウィンドウを表示しないようにする
            psi.CreateNoWindow = true;

            // GetTempFileName creates an empty file, which FileMode.Create then overwrites with
            // the script.
            var path = System.IO.Path.GetTempFileName();

            using (var f = new FileStream(path, FileMode.Create))
            {
                f.Write(script, 0, script.Length);
                f.Close();
            }

            // コマンドラインを指定
            psi.Arguments = @"/c cscript //E:vbs //NoLogo """ + path + @"""";

            // Output is read to the end before WaitForExit, so the script cannot stall on a full
            // output pipe while this process waits.
            String output = null;
            // 起動
            using (Process p = Process.Start(psi))
            {
                // 出力を読み取る
                output = p.StandardOutput.ReadToEnd();
                // 起動したプロセスが終了するまで待機する
                p.WaitForExit();
            }
            var md5 = new MD5CryptoServiceProvider();
            byte[] data = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(output));
            var sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                sb.AppendFormat("{0:x2}", data[i]);
            }

            File.Delete(path);
            return sb.ToString();
        }

        /// <summary>
        /// Fills lData from its store. The bytes are decoded as a CMS SignedData message and its
        /// content hash and signatures are verified. For each signer, a chain that may use
        /// rootCAbin is built, and isValid is set when that root appears in the chain. The content
        /// is then decrypted through CryptUtil.decrypt with the same root bytes and parsed into
        /// licenseXmlDocument, and isLoad is set last. Decode, CheckHash and CheckSignature throw
        /// on bad input, leaving isLoad and signedData as they were.
        /// </summary>
        public static void loadData(byte[] rootCAbin, LData lData)
        {
            ILicenseStore store = lData.licenseStore;
            if (store == null) return;

            var data = store.getData();
            var sCMSdata = new SignedCms();

            sCMSdata.Decode(data);
            // 正しく署名されているかチェック
            sCMSdata.CheckHash();
            // Passing true verifies only the signatures, not the signer certificates' validity;
            // trust in the chain is judged below against the root certificate.
            sCMSdata.CheckSignature(true);

            lData.signedData = sCMSdata;

            X509Certificate2Collection cert2Collection = sCMSdata.Certificates;

            var rootCAcert = new X509Certificate2(rootCAbin);

            SignerInfoCollection signerInfos = sCMSdata.SignerInfos;
            SignerInfoEnumerator signerInfoEnumerator = signerInfos.GetEnumerator();

            while (signerInfoEnumerator.MoveNext())
            {
                SignerInfo signerInfo = signerInfoEnumerator.Current;

                X509Chain verifyX509Chain = new X509Chain();
                // Revocation is not checked, and the root goes into ExtraStore so the chain can
                // reach it even when it is not installed in a system store.
                verifyX509Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                foreach (var item in new List<X509Certificate2>() { rootCAcert })
                {
                    verifyX509Chain.ChainPolicy.ExtraStore.Add(item);
                }

                // The Build result is ignored; trust is decided only by whether the root
                // certificate appears among the chain elements.
                verifyX509Chain.Build(signerInfo.Certificate);

                var flag = false;

                X509ChainElementEnumerator elEnum = verifyX509Chain.ChainElements.GetEnumerator();
                while (elEnum.MoveNext())
                {
                    var chainEM = elEnum.Current;

                    if (chainEM.Certificate.Equals(rootCAcert))
                    {
                        flag = true;
                    }
                }

                // Overwritten for each signer, so with several signers the last one decides.
                lData.isValid = flag;
            } //while

            var byteData = sCMSdata.ContentInfo.Content.ToArray();
            // The content is decrypted and loaded whatever isValid holds; callers check isValid
            // separately.
            byteData = CryptUtil.decrypt(byteData, rootCAbin);

            var stream = new MemoryStream(byteData);
            var doc = new XmlDocument();
            doc.Load(stream);
            lData.licenseXmlDocument = doc;

            lData.isLoad = true;

        }

        public static string getLicenseProperty(XmlDocument doc, string nameSpace, string type, string name, bool substitute)
        {
            var ns = new XmlNamespaceManager(doc.NameTable);
            // The prefix is only a local alias for the query; matching uses the namespace URI
            // passed in, whatever prefix the document itself uses.
            ns.AddNamespace("bravolia", nameSpace);

            string path;
            if (substitute)
            {
                path = "/bravolia:license/bravolia:properties/bravolia:property[@type='" + type + "' and @name='" + name + "' and @substitute='true']";
            }
            else
            {
                path = "/bravolia:license/bravolia:properties/bravolia:property[@type='" + type + "' and @name='" + name + "']";
            }

            XmlNode node = doc.SelectSingleNode(path, ns);

            if (node == null)
            {
                throw new UnsupportedPropertyException("unsupport property called type=" + type + " key=" + name);
            }

            return node.InnerText;
        }

        /// <summary>
        /// Returns false when today is before notBefore or after notAfter, and true otherwise; a
        /// null bound is not checked. Both sides are midnight dates, so the boundary days
        /// themselves are valid. The "yyyy/M/d" pattern accepts one- or two-digit month and day.
        /// Unparseable text throws IllegalDataFormatException, labelled with the bound that failed.
        /// </summary>
        public static bool checkValidity(string notBefore/*yyyy/MM/dd*/, string notAfter/*yyyy/MM/dd*/)
        {
            var currentDate = DateTime.Today;

            if (notBefore != null)
            {
                try
                {
                    var notbefore = DateTime.ParseExact(notBefore, "yyyy/M/d", System.Globalization.CultureInfo.InvariantCulture);
                    if (currentDate.CompareTo(notbefore) < 0)
                    {
                        return false;
                    }
                }
                catch (FormatException e)
                {
                    throw new IllegalDataFormatException("有効期限前" , e);
                }
            }

            if (notAfter != null)
            {
                try
                {
                    var notafter = DateTime.ParseExact(notAfter, "yyyy/M/d", System.Globalization.CultureInfo.InvariantCulture);
                    if (currentDate.CompareTo(notafter) > 0)
                    {
                        return false;
                    }
                }
                catch (FormatException e)
                {
                    throw new IllegalDataFormatException("有効期限後", e);
                }
            }

            return true;
        }

        /// <summary>
        /// Builds a BEGIN line, one "----- item" line per property and an END line, each ending in
        /// CRLF; decodeData skips all of them because each starts with "---".
        /// </summary>
        public static string createHedderString(string title, List<string> props)
        {
            var sb = new StringBuilder();
            sb.Append("-----BEGIN ").Append(title).Append("-----\r\n");
            foreach (var item in props)
            {
                sb.Append("----- ").Append(item).Append("\r\n");
            }
            sb.Append("-----END ").Append(title).Append("-----\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// Writes the Base64 of data between BEGIN and END lines, breaking after every length
        /// characters. length must be at least 1, since zero makes i % length throw. For example,
        /// 10 characters with length 4 give lines of 4, 4 and 2.
        /// </summary>
        public static string encodeData(Byte[] data, string title, int length)
        {
            var sb = new StringBuilder();
            sb.Append("-----BEGIN ").Append(title).Append("-----\r\n");
            var base64 = Convert.ToBase64String(data);
            base64 = base64.Replace("\r", "");
            base64 = base64.Replace("\n", "");
            var buf = base64.ToCharArray();
            for (int i = 0; i < buf.Length; i++)
            {
                sb.Append(buf[i]);
                if (i % length == length - 1)
                {
                    sb.Append("\r\n");
                }
            }
            // Ends a short last line; a full last line already got its break inside the loop.
            if (buf.Length % length != 0) {
                sb.Append("\r\n");
            }
            sb.Append("-----END ").Append(title).Append("-----\r\n");
            return sb.ToString();
        }
        /// <summary>
        /// テキストデータのリストから文字列とみなしたbase64のデータを取り出し
        /// バイナリーデータとして返却する
        /// </summary>
        /// <param name="reader">テキストデータを読み込むリーダー</param>
        /// <returns>テキストとして取得したbase64のデータをバイナリーデータに変換した結果。</returns>
        public static byte[] decodeData(StreamReader reader) {
            // Skips every line starting with "---", joins the rest and decodes it as Base64, so it
            // reads encodeData output with or without createHedderString lines. It closes the
            // reader it is given, and invalid Base64 throws FormatException.
            var sb = new StringBuilder();

            var line = "";
            while ((line = reader.ReadLine()) != null)
            {
                if (line.StartsWith("---")) continue;
                sb.Append(line);
            }
            reader.Close();

            return Convert.FromBase64String(sb.ToString());
        }

        /// <summary>
        /// Returns "Message [Code]" from the root's ErrorInfo element, for example "denied [E01]",
        /// or null when the root has no ErrorInfo.
        /// </summary>
        public static string getErrorMsg(JavaXML xml)
        {
            var map = xml.getRootDict();
            if (map.ContainsKey("ErrorInfo"))
            {
                var errorInfo = xml.convertToDictionary(map["ErrorInfo"]);
                return String.Format("{0} [{1}]", errorInfo["Message"].InnerText, errorInfo["Code"].InnerText);
            }
            return null;

        }
    }
}
