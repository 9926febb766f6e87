/*
 * Manages server certificates and their HTTPS port bindings on Windows: it builds command lines
 * for netsh and certutil and runs them through ApplicationLauncher, and it reads certificate files
 * and the LocalMachine personal store through X509Certificate2 and X509Store. Setting up a port
 * means importing a PFX with setCert, which returns its thumbprint, then binding that thumbprint
 * with setPortCert under the fixed appId. Teardown runs the other way. uninstallServerCertificate
 * removes the port binding only when the getPortCertInf output contains that appId. It then
 * deletes the certificate from the My and Root stores and removes the file. The read-only helpers
 * getCertificate, installedServerCertificate and isValidExpirationPeriod load the file, use it,
 * and call Reset in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.IO;

namespace Common
{
    /// <summary>
    /// Summary description for CertUtil
    /// </summary>
    public class CertUtil
    {
        /// <summary>
        /// Command name that setPortCert and removePortCert compare against getCertCommand's result
        /// to pick the argument syntax.
        /// </summary>
        private static string netcmdNew = "netsh";
        /// <summary>
        /// certutil executable, used by setCert to import PFX files and by removeCert to delete
        /// certificates from a named store.
        /// </summary>
        private static string certcmd = "certutil";

        /// <summary>
        /// GUID written into the netsh binding that setPortCert creates and searched for by
        /// isVauditPortCert to tell this program's bindings from others. Bindings made under a
        /// different value are not recognised, so uninstallServerCertificate would leave them in
        /// place.
        /// </summary>
        private const string appId = "bdd63b6d-c387-4a84-acce-e3a1c8c4c7fd";
        private static readonly ILogger logger = LogManager.GetLogger();

        /// <summary>
        /// 証明書コンテナを取得する。
        /// </summary>
        /// <param name="certPath"></param>
        /// <param name="passwd"></param>
        /// <returns></returns>
        public static X509Certificate2 getX509Certificate2Instance(string certPath, string passwd)
        {
            // Loads the file with default key storage flags; a wrong password or unreadable file
            // surfaces as an exception from the constructor.
            return new X509Certificate2(certPath, passwd);
        }

        /// <summary>
        /// ポート証明書設定
        /// </summary>
        /// <param name="port"></param>
        /// <param name="certThumbprint"></param>
        /// <exception cref="System.ComponentModel.Win32Exception"></exception>
        public static void setPortCert(int port, string certThumbprint)
        {
            string cmd = getCertCommand();
            StringBuilder args = new StringBuilder();
            if (cmd.Equals(netcmdNew))
            {
                args.AppendFormat("http add sslcert ipport=0.0.0.0:{0} certhash={1} appid={{{2}}}",
                    port, certThumbprint, appId);
            }
            else
            {
                args.AppendFormat("set ssl -i 0.0.0.0:{0} -h {1}",
                    port, certThumbprint);
            }
            ApplicationLauncher launcher = new ApplicationLauncher(cmd,
                args.ToString());
            // There is no try/catch here, so unlike removePortCert, a Win32Exception from the
            // launch reaches the caller.
            launcher.exec();
        }

        /// <summary>
        /// ポート証明書解除
        /// </summary>
        /// <param name="port"></param>
        /// <exception cref="System.ComponentModel.Win32Exception">証明書で解除対象のポート</exception>
        public static void removePortCert(int port)
        {
            string cmd = getCertCommand();
            StringBuilder args = new StringBuilder();
            //解除
            if (cmd.Equals(netcmdNew))
            {
                args.AppendFormat("http delete sslcert ipport=0.0.0.0:{0}", port);
            }
            else
            {
                args.AppendFormat("delete ssl -i 0.0.0.0:{0}", port);
            }
            try
            {
                ApplicationLauncher launcher = new ApplicationLauncher(cmd,
                    args.ToString());
                launcher.exec();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                //対象のポートが設定されていない場合に発生する。
                //処理なし
            }
        }

        /// <summary>
        /// ポートにVVAULT AUDIT用の証明書が関連づけられているか返す
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public static bool isVauditPortCert(int port)
        {
            string sslinfo = getPortCertInf(port);

            //nullは設定されていないケース
            if (sslinfo == null) return false;

            // A plain substring test on the joined output: the GUID matches whether or not braces
            // surround it.
            if (sslinfo.Contains(appId)) return true;

            return false;
        }

        /// <summary>
        /// ポートに証明書、appidの関連づけ情報を返す
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public static string getPortCertInf(int port)
        {
            string cmd = getCertCommand();
            StringBuilder args = new StringBuilder();

            // The argument text is in netsh syntax and is built without checking the command name.
            args.AppendFormat("http show sslcert ipport=0.0.0.0:{0}", port);

            // Starts as null, so the result stays null when the process prints nothing; the first
            // += turns it into a string because concatenating null yields the other operand.
            string show_sslcert = null;
            try
            {
                ApplicationLauncher launcher = new ApplicationLauncher(cmd, args.ToString());
                launcher.IsConsoleRead = true;
                launcher.ConsoleMessageReceived += delegate(ApplicationLauncher proc, string message, bool isError)
                {
                    // Each line is trimmed and appended with no separator, so the output becomes
                    // one run-on string that callers can search for substrings but cannot split
                    // back into lines.
                    show_sslcert += message.Trim();
                    //1行毎の出力内容をログとして追加
                    logger.Debug(message);
                };
                launcher.exec();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                //対象のポートが設定されていない場合に発生する。
                return null;
            }

            return show_sslcert;
        }

        /// <summary>
        /// 証明書を登録する
        /// </summary>
        /// <param name="certPath">証明書PATH</param>
        /// <param name="passwd">証明書PASSWD</param>
        /// <returns>拇印</returns>
        public static string setCert(string certPath, string passwd)
        {
            // Loads the PFX only to read its thumbprint; PersistKeySet keeps the key container
            // that loading creates instead of deleting it when the object is released.
            X509Certificate2 cert = new X509Certificate2(certPath, passwd,
                X509KeyStorageFlags.PersistKeySet);
            string certThumbprint = cert.Thumbprint;

            ApplicationLauncher launcher = new ApplicationLauncher(certcmd, "");
            // Escapes embedded double quotes with a backslash so the password stays one quoted
            // argument; a"b is passed as -p "a\"b", and a null password becomes an empty quoted
            // argument.
            string quotedPasswd = (passwd ?? "").Replace("\"", "\\\"");
            // The arguments go to exec here rather than to the constructor, which got an empty
            // string. If exec throws, the exception propagates and no thumbprint is returned.
            launcher.exec(
                String.Format("-importPFX -p \"{0}\" \"{1}\"", quotedPasswd, certPath)
                );

            // The thumbprint comes from the loaded file, not from certutil's output.
            return certThumbprint;
        }

        /// <summary>
        /// 指定したサーバー証明書を削除する
        /// </summary>
        /// <param name="store"></param>
        /// <param name="certThumbprint"></param>
        public static void removeCert(string store, string certThumbprint)
        {
            ApplicationLauncher launcher = new ApplicationLauncher(certcmd, "");
            try
            {
                // Store and thumbprint are inserted unquoted; "My" and "ab12" give "-delstore My
                // ab12". The store is a certutil store name such as My or Root, as
                // uninstallServerCertificate passes.
                launcher.exec(
                String.Format("-delstore {0} {1}", store, certThumbprint)
                );
            }
            catch (System.ComponentModel.Win32Exception)
            {
                //キーが見つからない場合に発生する。
                //処理なし
            }
        }

        /// <summary>
        /// 証明書操作可能コマンドを返す。
        /// </summary>
        /// <returns></returns>
        private static string getCertCommand()
        {
            // Returns the netsh command name that setPortCert, removePortCert and getPortCertInf
            // launch.
            return netcmdNew;
        }

        /// <summary>
        /// 証明書から必要な事項を取得する。
        /// </summary>
        /// <param name="certPath"></param>
        /// <param name="passwd"></param>
        /// <returns></returns>
        public static Certificate getCertificate(string certPath, string passwd)
        {
            X509Certificate2 cert = getX509Certificate2Instance(certPath,
                passwd);
            try
            {
                return getCertificate(cert);
            }
            finally
            {
                // Reset releases the certificate's resources in finally, so they are freed even if
                // field extraction throws.
                cert.Reset();
            }
        }

        public static Certificate getCertificate(X509Certificate2 cert)
        {
            // Distinguished-name keys read from the subject and issuer. Each value found is stored
            // in the matching Certificate property; keys not present leave their property null.
            List<string> subjectSelect = new List<string>() { "CN", "O", "OU", "L", "S" };
            List<string> issuerSelect = new List<string>() { "O", "OU" };

            Certificate Info = new Certificate();
            // The dates are kept as the display strings that X509Certificate2 formats in local
            // time, not as DateTime values.
            Info.EffectiveDate = cert.GetEffectiveDateString();
            Info.ExpirationDate = cert.GetExpirationDateString();
            Info.FriendlyName = cert.FriendlyName;

            // The trailing comma gives the last component a terminator, so the unquoted branch's
            // IndexOf(",") finds an end. A key at the very end yields an empty value rather than
            // an out-of-range Substring. For example, "CN=host, O=Example, C=JP," gives CN "host"
            // and O "Example"; values start right after "=", so the space after each comma belongs
            // to the next key.
            string subjectName = cert.SubjectName.Name + ",";
            foreach (string name in subjectSelect)
            {
                string keyName = name + "=";
                int keyLength = keyName.Length;
                int keyStartIndex = subjectName.IndexOf(keyName);
                if (keyStartIndex != -1)
                {
                    int startIndex = 0;
                    int endIndex = 0;
                    //ダブルクォーテーションで囲われている場合
                    if (subjectName.Substring(keyStartIndex + keyLength, 1).Equals("\""))
                    {
                        startIndex = keyStartIndex + keyLength + 1;
                        endIndex = subjectName.IndexOf("\"", startIndex);
                    }
                    else
                    {
                        startIndex = keyStartIndex + keyLength;
                        endIndex = subjectName.IndexOf(",", startIndex);
                    }

                    String val = subjectName.Substring(startIndex, endIndex - startIndex);
                    // Empty values are skipped, leaving the property null rather than an empty
                    // string.
                    if (!val.Equals(""))
                    {
                        switch (name)
                        {
                            case "CN":
                                Info.SubjectCN = val;
                                break;
                            case "O":
                                Info.SubjectO = val;
                                break;
                            case "OU":
                                Info.SubjectOU = val;
                                break;
                            case "L":
                                Info.SubjectL = val;
                                break;
                            case "S":
                                Info.SubjectS = val;
                                break;
                            default:
                                break;
                        }
                    }
                }
            }

            // Same parsing as the subject loop, applied to the issuer and keeping only O and OU.
            string issuerName = cert.IssuerName.Name + ",";
            foreach (string name in issuerSelect)
            {
                string keyName = name + "=";
                int keyLength = keyName.Length;
                int keyStartIndex = issuerName.IndexOf(keyName);
                if (keyStartIndex != -1)
                {
                    int startIndex = 0;
                    int endIndex = 0;
                    //ダブルクォーテーションで囲われている場合
                    if (issuerName.Substring(keyStartIndex + keyLength, 1).Equals("\""))
                    {
                        startIndex = keyStartIndex + keyLength + 1;
                        endIndex = issuerName.IndexOf("\"", startIndex);
                    }
                    else
                    {
                        startIndex = keyStartIndex + keyLength;
                        endIndex = issuerName.IndexOf(",", startIndex);
                    }

                    String val = issuerName.Substring(startIndex, endIndex - startIndex);
                    if (!val.Equals(""))
                    {
                        switch (name)
                        {
                            case "O":
                                Info.IssuerO = val;
                                break;
                            case "OU":
                                Info.IssuerOU = val;
                                break;
                            default:
                                break;
                        }
                    }
                }
            }

            return Info;
        }

        /// <summary>
        /// サーバー証明書がインストール（ローカルマシンの個人）されているか判定する
        /// </summary>
        /// <returns>判定結果</returns>
        public static bool installedServerCertificate(string certPath, string passwd)
        {
            // A missing file returns false before any load, so a bad path raises no exception; an
            // existing file with a wrong password still throws from the load.
            if (!File.Exists(certPath))
            {
                return false;
            }
            X509Certificate2 cert = getX509Certificate2Instance(certPath,
                passwd);
            try
            {
                return installedCertificate(StoreName.My,
                    StoreLocation.LocalMachine,
                    cert);
            }
            finally
            {
                cert.Reset();
            }
        }

        /// <summary>
        /// Checks an already loaded certificate without resetting it; the caller keeps ownership of
        /// it.
        /// </summary>
        public static bool installedServerCertificate(X509Certificate2 cert)
        {
            return installedCertificate(StoreName.My,
                StoreLocation.LocalMachine,
                cert);
        }

        /// <summary>
        /// 証明書インストール確認
        /// </summary>
        /// <param name="storeName"></param>
        /// <param name="location"></param>
        /// <param name="cert"></param>
        /// <returns></returns>
        private static bool installedCertificate(StoreName storeName, StoreLocation location, X509Certificate2 cert)
        {
            X509Store store = null;
            bool installed = false;
            try
            {
                store = new X509Store(storeName, location);
                store.Open(OpenFlags.ReadOnly);

                X509Certificate2Collection certs = store.Certificates;
                // Contains matches by X509Certificate equality rather than by reference, so a
                // certificate freshly loaded from a file can match the stored copy.
                installed = certs.Contains(cert);
            }
            finally
            {
                // store stays null if the constructor throws, so this check avoids a
                // NullReferenceException that would hide the original error.
                if (store != null)
                    store.Close();
            }

            return installed;
        }

        /// <summary>
        /// 証明書のアンインストールを行う。
        /// </summary>
        public static void uninstallServerCertificate(string certPath, string passwd, int port, string caThumbPrint)
        {
            // The binding is removed only when the port's binding output contains appId; a binding
            // belonging to another application is logged and left in place.
            if (isVauditPortCert(port))
            {
                removePortCert(port);
            }
            else
            {
                logger.Info("ポート" + port + "にVVAULT AUDIT以外の証明書が関連付けられているため、サーバー証明書の削除をスキップします");
            }

            // Certificate removal runs whether or not the binding was removed, but only when the
            // file exists, because the thumbprint is read from it.
            if (File.Exists(certPath))
            {
                X509Certificate2 cert = getX509Certificate2Instance(certPath,
                    passwd);
                string certThumbprint = cert.Thumbprint;

                // Reset comes before the certutil calls because only the thumbprint string is
                // needed afterwards.
                cert.Reset();
                // The same thumbprint is deleted from both My and Root. removeCert ignores a
                // Win32Exception, so a store without the certificate does not stop the other
                // deletion or the file delete.
                removeCert("My", certThumbprint);
                removeCert("Root", certThumbprint);

                //サーバー証明書を削除する。
                try
                {
                    // Any failure to delete the file is ignored, so uninstall finishes without an
                    // error even when the file cannot be removed.
                    File.Delete(certPath);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// 証明書有効期限内か判定する
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static bool isValidExpirationPeriod(string certPath, string passwd, DateTime dateTime)
        {
            X509Certificate2 cert = getX509Certificate2Instance(certPath,
                passwd);
            try
            {
                // Both bounds are inclusive: a dateTime equal to NotBefore or NotAfter counts as
                // valid. CompareTo compares ticks and ignores DateTimeKind, while NotBefore and
                // NotAfter are local times, so dateTime should be local too.
                if (dateTime.CompareTo(cert.NotBefore) < 0
                    || dateTime.CompareTo(cert.NotAfter) > 0)
                {
                    return false;
                }
                return true;
            }
            finally
            {
                cert.Reset();
            }
        }
    }

    /// <summary>
    /// Plain holder filled by getCertificate; any attribute that is missing from the certificate or
    /// has an empty value stays null.
    /// </summary>
    public class Certificate
    {
        public string SubjectCN { get; set; }
        public string SubjectO { get; set; }
        public string SubjectOU { get; set; }
        public string SubjectL { get; set; }
        public string SubjectS { get; set; }
        public string FriendlyName { get; set; }
        public string IssuerO { get; set; }
        public string IssuerOU { get; set; }
        public string EffectiveDate { get; set; }
        public string ExpirationDate { get; set; }
    }
}
