/*
 * Keeps one process-wide license state built from a built-in default license, an extra license
 * read from a license file, and a status file, and answers limitation, permission and information
 * lookups from them. The static constructor creates the instance and loads the default store and
 * the system node IDs, and setDirPath must be called before any file load, save or delete. Loading
 * the license file installs the extra store and then, depending on the license type, loads or
 * deletes the status file. Saves go through a temporary file and a backup so that a failed reload
 * can roll back. Validation methods combine validity, node ID and status dates into an error
 * status, and a request string bundles machine and OS details with the licenses, encrypted and
 * encoded.
 */
using Common;
using Common.license;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
namespace AgentService.license
{
    /// <summary>
    /// Holds the single license cache that every instance method reads, so the order in which
    /// stores are set matters: the default comes from initialize, the extra from setLicenseStore,
    /// and the status only once an extra license is loaded.
    /// </summary>
    public class LicenseManager
    {
        private static readonly Common.ILogger logger = LogManager.GetLogger();

        /// <summary>
        /// XML namespace passed to every property lookup and used for the XPath and new elements in
        /// getLicenseSignedRequestString; property elements in any other namespace are not found.
        /// </summary>
        public static string NS_URI = "http://www.bravolia.co.jp/license/2009/07/31/";

        private static string REG_ROOT_PATH ="SOFTWARE";
        private static string REG_VENDOR_PATH = "SOFTWARE\\Bravolia";
        private static string REG_OEM_INFORMATION = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\OEMInformation";

        /// <summary>
        /// File names are joined to dir_path with the platform separator. The .tmp names are
        /// staging files for saves, and a save also keeps the previous file under the same name
        /// plus .back.
        /// </summary>
        private static string filename = "LICENSE.dat";
        private static string tmpfilename = "LICENSE.tmp";
        /// <summary>
        /// Stays null until setDirPath is called. Every load, save and delete checks it and throws
        /// InvalidOperationException while it is null, except deleteStatusFile, which swallows that
        /// error.
        /// </summary>
        private static string dir_path = null;
        public static void setDirPath(string path)
        {
            // The path is used as given and only affects file operations started after this call.
            dir_path = path;
        }

        private static string statusfilename = "STATUS.dat";
        private static string statustmpfilename = "STATUS.tmp";

        /// <summary>
        /// Product code prefixes that getLicenseType consults only when the license has no
        /// LICENSE_TYPE property: a code starting with PERSONAL_EDITION counts as continuance, and
        /// one starting with PROFESSIONAL_EDITION counts as subscription.
        /// </summary>
        public static readonly string PERSONAL_EDITION = "VALT-ADPE";
        public static readonly string PROFESSIONAL_EDITION = "VALT-ADPF";

        /// <summary>
        /// Possible results of getLicenseType. Only CONTINUANCE keeps the status file and its date
        /// checks; for any other type loadLicenseFile deletes the status file.
        /// </summary>
        public static readonly string CONTINUANCE = "continuance";
        public static readonly string SUBSCRIPTION = "subscription";
        public static readonly string BASIC = "basic";

        /// <summary>
        /// Runs once before the type is first used. An exception from initialize reaches callers as
        /// TypeInitializationException and leaves the type unusable for the rest of the process.
        /// </summary>
        static LicenseManager()
        {
            manager = new LicenseManager();
            manager.initialize();
        }

        /// <summary>
        /// Used by readLicenseFile: up to 5 open attempts with a 1000 ms sleep before each retry,
        /// so a file that stays locked delays a load by about 4 seconds before it fails.
        /// </summary>
        private static readonly int load_retry_limit = 5;
        private static readonly int load_retry_interval = 1000;

        /// <summary>
        /// Returns the instance made by the static constructor. Taking lockObj first makes the
        /// caller wait while another thread holds it, for example during loadLicenseFile or
        /// loadStatusFile.
        /// </summary>
        public static LicenseManager getInstance()
        {
            lock (manager.lockObj)
            {
                manager.lockObj.ToString();
            }
            return manager;
        }

        /// <summary>
        /// Reapplies the current extra store. setLicenseStore calls initialize again, which clears
        /// the cache and re-reads the node IDs and the default store, and then sets the same extra
        /// store back.
        /// </summary>
        public static void reload()
        {
            ILicenseStore store = getInstance().getLicenseStore();
            getInstance().setLicenseStore(store);
        }


        //---------------------------------------------------------
        // フィールド

        // ライセンスクラスのインスタンス
        private static LicenseManager manager;

        // ロックオブジェクト
        public object lockObj = new object();

        // 各種データを格納しているキャッシュ
        private LMCache cacheData;




        //---------------------------------------------------------
        // メソッド

        // 初期化処理
        protected LicenseManager()
        {
            cacheData = new LMCache();
        }

        // ライセンスの初期化処理
        public void initialize()
        {
            // 各種キャッシュをクリア
            cacheData.clear();
            // システムノードIDをキャッシュ
            try
            {
                // The return values are ignored; the calls are made here so that a failure to read
                // either node ID surfaces as InitializeLicenseException during initialization.
                // checkNodeValidity later accepts a match with either ID.
                cacheData.getSystemNodeId();
            }
            catch (Exception e)
            {
                throw new InitializeLicenseException("システムノードIDの取得", e);
            }
            try
            {
                cacheData.getSystemNodeId2();
            }
            catch (Exception e)
            {
                throw new InitializeLicenseException("システムノードIDの取得", e);
            }

            // デフォルトライセンスをキャッシュ
            try
            {
                // Lookups fall back to this default store when no extra license is set or when the
                // extra license lacks a property.
                ILicenseStore store = LicenseUtil.getDefaultLicenseStoreObejct();
                cacheData.setDefault(store);
            }
            catch (Exception e)
            {
                throw new InitializeLicenseException("デフォルトストアの取得", e);
            }
        }

        /// <summary>
        /// Returns the store installed as the extra license; reload and setStatusStore pass it
        /// straight back into setLicenseStore.
        /// </summary>
        public ILicenseStore getLicenseStore()
        {
            return cacheData.getExtraLData().licenseStore;
        }


        /// <summary>
        /// Every call runs initialize before setting the extra store. If setting the store fails,
        /// the extra slot is reset to null before the exception is rethrown, which leaves only the
        /// default license in effect.
        /// </summary>
        public void setLicenseStore(ILicenseStore store)
        {
            // 初期化
            initialize();

            try
            {
                cacheData.setExtra(store);
            }
            catch (Exception)
            {
                // 例外の場合は設定を戻し再度例外
                cacheData.setExtra(null);
                throw;
            }
        }


        /// <summary>
        /// True when a status store is loaded; getLicenseProperty then reads properties from the
        /// status document first.
        /// </summary>
        public bool isLoadStatus
        {
            get
            {
                return cacheData.isLoadStatus();
            }
        }

        /// <summary>
        /// Ignored unless an extra license is loaded. A status whose document is invalid, or whose
        /// node ID or serial number differs from the licensed ones, is dropped again without an
        /// exception. For example, a status file whose serial number differs from the installed
        /// license's serial number leaves no status loaded.
        /// </summary>
        public void setStatusStore(ILicenseStore statusStore)
        {

            // ライセンスがロードされていない場合は何もしない
            if (!cacheData.isLoadExtra())
                return;

            try
            {
                // ライセンスの初期化
                setLicenseStore(getLicenseStore());
                // The status is set only after the extra store has been reapplied, so the node ID
                // and serial comparisons below use the current extra license.
                cacheData.setStatus(statusStore);

                if (cacheData.isLoadStatus())
                {
                    if ((!cacheData.getStatusLData().isValid ||
                         !cacheData.getLicensedNodeId().Equals(cacheData.getStatusNodeId())) ||
                        !cacheData.getLicensedSerialNumber().Equals(cacheData.getStatusSerialNumber()))
                    {
                        cacheData.setStatus(null);
                    }
                }
            }
            catch (Exception)
            {
                // 例外の場合は設定を戻し再度例外
                cacheData.setStatus(null);
                throw;
            }
        }

        /// <summary>
        /// Raw bytes are treated as Base64 text: they are wrapped in a stream and decoded by the
        /// Stream overload.
        /// </summary>
        public void setLicenseStore(byte[] licenseData)
        {
            setLicenseStore(new MemoryStream(licenseData));
        }

        /// <summary>
        /// Reads the stream as text through StreamReader, Base64-decodes it into an in-memory
        /// store, and installs that store as the extra license with the same initialize and
        /// rollback behaviour as the store overload.
        /// </summary>
        public void setLicenseStore(Stream data)
        {
            OnMemoryLicenseStore store = new OnMemoryLicenseStore();
            store.setData(Base64Util.decode(new StreamReader(data)));

            setLicenseStore(store);
        }

        /// <summary>
        /// Uses the same decoding as the license data. The resulting store then goes through
        /// setStatusStore, so it is ignored when no extra license is loaded.
        /// </summary>
        public void setStatusStore(byte[] statusData)
        {
            OnMemoryLicenseStore store = new OnMemoryLicenseStore();

            store.setData(Base64Util.decode(new StreamReader(new MemoryStream(statusData))));

            setStatusStore(store);
        }

        /// <summary>
        /// Reads LICENSE.dat from dir_path under lockObj and installs it as the extra license; a
        /// missing file raises FileNotFoundException with the full path. The type of the newly
        /// installed license then decides what happens to the status file: continuance loads it,
        /// and any other type deletes it and clears the cached status.
        /// </summary>
        public virtual void loadLicenseFile()
        {
            try
            {
                lock (manager.lockObj)
                {
                    // ディレクトリがセットされていない場合はエラー
                    if (dir_path == null)
                        throw new System.InvalidOperationException(
                            "ファイルの保存先ディレクトリが指定されていません。");

                    byte[] data = null;


                    // Locking on the file name string serializes this read with the replace step
                    // of saveLicenseFile within the same process.
                    lock (filename)
                    {
                        FileInfo fi = new FileInfo(dir_path + Path.DirectorySeparatorChar + filename);

                        if (fi.Exists)
                        {
                            data = readLicenseFile(fi);
                        }
                        else
                        {
                            throw new System.IO.FileNotFoundException(fi.FullName);
                        }
                    }
                    // ライセンスストアを取得
                    setLicenseStore(data);
                }
            }
            catch (Exception)
            {
                throw;
            }

            // ライセンスのタイプが継続の場合のみステータスファイルを読み込む
            if (getLicenseType().Equals(
                    LicenseManager.CONTINUANCE))
            {
                // Runs outside lockObj, and loadStatusFile takes that lock again itself. A missing
                // status file makes this throw InvalidOperationException out of loadLicenseFile
                // even though the license itself has already been installed.
                loadStatusFile();
            }
            else
            {
                // deleteStatusFile swallows its own errors, so this branch cannot make
                // loadLicenseFile fail.
                deleteStatusFile();
            }
        }

        /// <summary>
        /// Tries up to load_retry_limit times and sleeps load_retry_interval ms before every
        /// attempt after the first. Each failure is wrapped in InvalidOperationException, and only
        /// the last one is thrown once all attempts fail. The buffer is sized from fi.Length and
        /// filled with a single Read call.
        /// </summary>
        private byte[] readLicenseFile(FileInfo fi)
        {
            byte[] buffer = null;
            Exception ex = null;

            int read_count = 0;
            while (read_count < load_retry_limit)
            {
                try
                {
                    if (read_count > 0)
                        Thread.Sleep(load_retry_interval);

                    // FileShare.Read lets other readers open the file at the same time, but the
                    // open fails while another handle has the file open for writing; the retries
                    // wait that out.
                    using (FileStream stream = fi.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        buffer = new byte[fi.Length];
                        stream.Read(buffer, 0, buffer.Length);
                        stream.Close();
                    }
                    // 読み込めたら処理を抜ける
                    return buffer;
                }
                catch (Exception e)
                {
                    ex = new System.InvalidOperationException("ライセンスファイルの読込エラーです。", e);
                }

                read_count++;
            }

            // ロード不可
            throw ex;
        }

        /// <summary>
        /// Reads STATUS.dat without retries; a missing file throws InvalidOperationException with
        /// the full path. The bytes go through setStatusStore, so they are Base64-decoded and
        /// silently ignored when no extra license is loaded.
        /// </summary>
        public virtual void loadStatusFile()
        {
            try
            {
                lock (manager.lockObj)
                {
                    // ディレクトリがセットされていない場合はエラー
                    if (dir_path == null)
                    {
                        throw new System.InvalidOperationException(
                            "ファイルの保存先ディレクトリが指定されていません。");
                    }

                    byte[] data = null;

                    lock (statusfilename)
                    {
                        FileInfo fi = new FileInfo(dir_path + Path.DirectorySeparatorChar + statusfilename);

                        if (fi.Exists)
                        {
                            using (FileStream stream = fi.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
                            {
                                data = new byte[fi.Length];
                                stream.Read(data, 0, data.Length);
                                stream.Close();
                            }
                        }
                        else
                        {
                            throw new System.InvalidOperationException("ファイルが読み込めません。" + fi.FullName);
                        }
                    }
                    // ステータスストアを取得
                    setStatusStore(data);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Wraps the bytes in a stream for the Stream overload; the bytes must be the Base64 text
        /// form, because the reload decodes them.
        /// </summary>
        public virtual void saveLicenseFile(byte[] storeData)
        {
            saveLicenseFile(new MemoryStream(storeData));

        }


        /// <summary>
        /// Writes the new data to LICENSE.tmp, swaps it in for LICENSE.dat while keeping the old
        /// file as LICENSE.dat.back, then reloads. If the reload fails and a backup exists, the
        /// backup is copied back and loaded, and the original exception is still rethrown, so
        /// callers see a failure even when the previous license was restored. The caller's stream
        /// is read from its current position to its end and is not disposed here.
        /// </summary>
        public virtual void saveLicenseFile(Stream storeData)
        {
            // ディレクトリがセットされていない場合はエラー
            if (dir_path == null)
            {
                throw new System.InvalidOperationException("ファイルの保存先ディレクトリが指定されていません。");
            }

            FileInfo fi = new FileInfo(dir_path + Path.DirectorySeparatorChar + tmpfilename);
            lock (tmpfilename)
            {
                // FileMode.Create truncates any leftover temp file, and FileShare.None keeps other
                // handles out while it is being written.
                using (FileStream stream = fi.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    byte[] buffer = new byte[10240];
                    int count = 0;
                    // Copies in 10240-byte chunks until Read returns 0; for example, 25000 bytes
                    // are written as 10240, 10240 and 4520.
                    while ((count = storeData.Read(buffer, 0, 10240)) != 0)
                    {
                        stream.Write(buffer, 0, count);
                    }

                    stream.Close();
                }
            }

            string currentFilePath = dir_path + Path.DirectorySeparatorChar + filename;


            lock (filename)
            {
                try
                {
                    // Any exception from Replace, such as a missing LICENSE.dat on first install,
                    // leads to a plain rename of the temp file into place, which leaves no backup.
                    fi.Replace(currentFilePath, currentFilePath + ".back");
                }
                catch (Exception)
                {
                    // コピー先がない場合テンポラリをリネームする
                    fi.MoveTo(currentFilePath);
                }
            }
            try
            {
                // 取得し直開始
                loadLicenseFile();
            }
            catch (Exception)
            {
                // If loading the restored backup throws as well, that exception propagates instead
                // of the original one.
                if (File.Exists(currentFilePath + ".back"))
                {
                    File.Copy(currentFilePath + ".back", currentFilePath, true);

                    // 取得し直開始
                    loadLicenseFile();
                }
                throw;
            }


        }


        /// <summary>
        /// Follows the same temp, replace and rollback sequence as saveLicenseFile, using
        /// STATUS.dat and STATUS.dat.back, but writes the whole array in one call. storeData must
        /// be Base64 text, because loadStatusFile decodes it, and it only takes effect while an
        /// extra license is loaded.
        /// </summary>
        public virtual void saveStatusFile(byte[] storeData)
        {
            // ディレクトリがセットされていない場合はエラー
            if (dir_path == null)
            {
                throw new System.InvalidOperationException("ファイルの保存先ディレクトリが指定されていません。");
            }

            FileInfo fi = new FileInfo(dir_path + Path.DirectorySeparatorChar + statustmpfilename);

            lock (statustmpfilename)
            {
                using (FileStream stream = fi.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    stream.Write(storeData, 0, storeData.Length);

                    stream.Close();
                }
            }

            string currentFilePath = dir_path + Path.DirectorySeparatorChar + statusfilename;


            lock (statusfilename)
            {
                try
                {
                    fi.Replace(currentFilePath, currentFilePath + ".back");
                }
                catch (Exception)
                {
                    // コピー先がない場合テンポラリをリネームする
                    fi.MoveTo(currentFilePath);
                }

            }
            try
            {
                // 取得し直開始
                loadStatusFile();
            }
            catch (Exception)
            {
                if (File.Exists(currentFilePath + ".back"))
                {
                    File.Copy(currentFilePath + ".back", currentFilePath, true);

                    // 取得し直開始
                    loadStatusFile();
                }
                throw;
            }
        }

        /// <summary>
        /// Removes STATUS.dat and its backup and clears the cached status. FileInfo.Delete does
        /// nothing when a file is absent. Every exception is swallowed, including the one for an
        /// unset dir_path; if the first delete throws, the backup and the cache are left as they
        /// were.
        /// </summary>
        public virtual void deleteStatusFile()
        {
            try
            {
                // ディレクトリがセットされていない場合はエラー
                if (dir_path == null)
                {
                    throw new System.InvalidOperationException("ファイルの保存先ディレクトリが指定されていません。");
                }

                FileInfo fi = new FileInfo(dir_path + Path.DirectorySeparatorChar + statusfilename);
                fi.Delete();

                FileInfo fi2 = new FileInfo(dir_path + Path.DirectorySeparatorChar + statusfilename + ".back");
                fi2.Delete();

                cacheData.setStatus(null);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads a limitation property through getLicenseProperty and parses it with int.Parse, so
        /// a non-numeric value throws FormatException and an out-of-range value throws
        /// OverflowException.
        /// </summary>
        private int getLimitationValue(string key)
        {
            string str = getLicenseProperty(PropertyType.LIMITATION, key);
            return int.Parse(str);
        }

        /// <summary>
        /// double.Parse follows the current culture's decimal separator.
        /// </summary>
        private double getLimitationValueDouble(string key)
        {
            string str = getLicenseProperty(PropertyType.LIMITATION, key);
            return double.Parse(str);
        }

        /// <summary>
        /// Passes when the licensed limitation is at least limit. With a licensed value of 10, a
        /// limit of 10 passes and a limit of 11 throws InvalidLicenseException. Lookup and parse
        /// exceptions propagate unchanged.
        /// </summary>
        public void checkLimitation(string key, int limit)
        {
            if (getLimitationValue(key) < limit)
            {
                throw new Common.license.InvalidLicenseException();
            }
        }

        /// <summary>
        /// bool.Parse accepts only true or false, ignoring case and surrounding whitespace; any
        /// other value throws FormatException instead of counting as denied.
        /// </summary>
        private bool getPermissionValue(string key)
        {
            string str = getLicenseProperty(PropertyType.PERMISSION, key);
            return bool.Parse(str);
        }

        public void checkPermission(string key)
        {
            if (!getPermissionValue(key))
            {
                throw new Common.license.InvalidLicenseException();
            }
        }

        /// <summary>
        /// Returns the raw string. The overload below uses the enum member's name as the key, so
        /// PropertyKeys.Info.PRODUCT_CODE looks up PRODUCT_CODE.
        /// </summary>
        private string getInformationValue(string key)
        {
            string str = getLicenseProperty(PropertyType.INFORMATION, key);
            return str;
        }

        private string getInformationValue(PropertyKeys.Info key)
        {
            return getLicenseProperty(PropertyType.INFORMATION, key.ToString());
        }

        /// <summary>
        /// Resolves a property in a fixed order. When a status document is loaded it is tried
        /// first, and an empty result there counts as missing. Next comes the extra license,
        /// falling back to the default document when the extra license raises
        /// UnsupportedPropertyException, and otherwise the default alone. With neither an extra nor
        /// a default license loaded it throws NoLicenseException. The type is passed as the
        /// lower-cased enum name, so PropertyType.LIMITATION is looked up as limitation.
        /// </summary>
        private string getLicenseProperty(PropertyType type, string key)
        {
            string typeStr = type.ToString().ToLower();

            XmlDocument licenseXmlDocument;

            string val = "";
            bool isLoadData = false;
            // ステータスファイルが設定されている場合はステータスファイルから取得してチェック
            if (cacheData.isLoadStatus())
            {
                licenseXmlDocument = cacheData.getStatusLData().licenseXmlDocument;
                try
                {
                    val = Utils.getLicenseProperty(licenseXmlDocument, NS_URI, typeStr, key, false);
                    if (val.Equals("") || val == null)
                        throw new UnsupportedPropertyException();
                    isLoadData = true;
                }
                catch (UnsupportedPropertyException)
                {
                    isLoadData = false;
                }

            }
            if (!isLoadData)
            {
                if (cacheData.isLoadExtra())
                {
                    licenseXmlDocument = cacheData.getExtraLData().licenseXmlDocument;
                    try
                    {
                        val = Utils.getLicenseProperty(licenseXmlDocument, NS_URI, typeStr, key, false);
                    }
                    catch (UnsupportedPropertyException)
                    {
                        // デフォルトストアが設定されている場合は追加ライセンスのチェック結果を覆す
                        licenseXmlDocument = cacheData.getDefaultLData().licenseXmlDocument;
                        // The last argument is true only on this fallback path. Exceptions from
                        // the default lookup propagate to the caller.
                        val = Utils.getLicenseProperty(licenseXmlDocument, NS_URI, typeStr, key, true);
                    }
                }
                else if (cacheData.isLoadDefault())
                {
                    licenseXmlDocument = cacheData.getDefaultLData().licenseXmlDocument;
                    val = Utils.getLicenseProperty(licenseXmlDocument, NS_URI, typeStr, key, false);
                }
                else
                {
                    throw new NoLicenseException();
                }
            }

            return val;
        }

        /// <summary>
        /// Creates a T and fills each public property marked with LicensePropertyAttribute from the
        /// license. The key is the attribute's name or, when none is given, the property name
        /// upper-cased, so a property named Edition is looked up as EDITION. Values are converted
        /// with Convert.ChangeType to the getter's return type, so a value that cannot be converted
        /// throws. A missing property throws InvalidOperationException only when IsRequired is set;
        /// otherwise the property keeps the value the constructor gave it.
        /// </summary>
        public T getLicenseInf<T>()
                 where T : new()
        {

            // レスポンスのpropertyの値をプロパティにセット
            T obj = new T();
            PropertyInfo[] props = obj.GetType().GetProperties();
            Type attrType = typeof(LicensePropertyAttribute);
            foreach (PropertyInfo prop in props)
            {
                // ライセンスプロパティ属性が設定されているものを処理
                if (Attribute.IsDefined(prop, attrType))
                {
                    LicensePropertyAttribute attr = (LicensePropertyAttribute)Attribute.GetCustomAttribute(prop, attrType);

                    // 項目名が指定されていない場合はプロパティ名を取得
                    if (string.IsNullOrEmpty(attr.Name))
                    {
                        attr.Name = prop.Name.ToUpper();
                    }
                    try
                    {
                        string val = this.getLicenseProperty(attr.PropertyType, attr.Name);
                        Type t = prop.GetMethod.ReturnType;
                        object o = Convert.ChangeType(val, t);
                        prop.SetValue(obj, o);

                    }
                    catch (UnsupportedPropertyException)
                    {
                        // 必須項目が取得できない場合はエラー
                        if (attr.IsRequired)
                            throw new System.InvalidOperationException("必須項目が存在しません：" + attr.Name);
                    }
                }
            }
            return obj;
        }


        /// <summary>
        /// True only when an extra license is loaded and its data is valid; the default license
        /// alone never counts as installed.
        /// </summary>
        public bool isInstalled()
        {
            return cacheData.getExtraLData().isLoad && cacheData.getExtraLData().isValid;
        }

        /// <summary>
        /// Builds the request without a license code, so no LICENSE_CODE header line is added.
        /// </summary>
        public string getLicenseSignedRequestString()
        {
            return getLicenseSignedRequestString(null);
        }


        /// <summary>
        /// Starts from the default license's signed content, decrypted with the RootCA resource,
        /// empties its properties element, and appends information properties describing this
        /// machine, followed by the default license content and, when loaded, the extra license
        /// content as Base64. The XML is UTF-8 encoded, encrypted with the same resource, encoded
        /// by Utils.encodeData under a LICENSE REQUEST label, and prefixed with a header carrying a
        /// fixed description, the machine name, the output time and the optional license code.
        /// </summary>
        public string getLicenseSignedRequestString(string licenseCode)
        {
            byte[] content = cacheData.getDefaultLData().signedData.ContentInfo.Content.ToArray();

            // デフォルトライセンスのエンコードされたコンテンツを復号化
            content = CryptUtil.decrypt(content, AgentService.Properties.Resources.RootCA);

            // デフォルトライセンスのXMLコンテンツをロード
            MemoryStream ms = new MemoryStream(content);
            XmlDocument defaultLicenseXml = new XmlDocument();
            defaultLicenseXml.Load(ms);

            // XML名前空間マネージャを作成
            XmlNamespaceManager ns = new XmlNamespaceManager(defaultLicenseXml.NameTable);
            ns.AddNamespace("bravolia", NS_URI);

            // PROPERTIESエレメントを削除
            string xpath = "/bravolia:license/bravolia:properties";
            // The default license XML must contain this element: SelectSingleNode returns null
            // when it is absent, and the next line then throws NullReferenceException. RemoveAll
            // drops the element's attributes as well as its children.
            XmlNode node = defaultLicenseXml.SelectSingleNode(xpath, ns);
            node.RemoveAll();


            // ノードIDをセット
            XmlElement element = defaultLicenseXml.CreateElement("property", NS_URI);
            XmlAttribute attr = defaultLicenseXml.CreateAttribute("type");
            attr.Value = "information";
            element.Attributes.Append(attr);
            attr = defaultLicenseXml.CreateAttribute("name");
            attr.Value = "NODE_ID";
            element.Attributes.Append(attr);
            // Uses the node ID chosen by OEM detection in getUniqueNodeString, so the value
            // matches one of the two IDs that checkNodeValidity accepts.
            XmlCDataSection elementData = defaultLicenseXml.CreateCDataSection(getUniqueNodeString());
            element.AppendChild(elementData);
            node.AppendChild(element);

            // SIDベースのノードIDをセット
            element = defaultLicenseXml.CreateElement("property", NS_URI);
            attr = defaultLicenseXml.CreateAttribute("type");
            attr.Value = "information";
            element.Attributes.Append(attr);
            attr = defaultLicenseXml.CreateAttribute("name");
            attr.Value = "SID_BASED_NODE_ID";
            element.Attributes.Append(attr);
            elementData = defaultLicenseXml.CreateCDataSection(getSIDBasedUniqueNodeString());
            element.AppendChild(elementData);
            node.AppendChild(element);

            // ライセンス出力日時
            element = defaultLicenseXml.CreateElement("property", NS_URI);
            attr = defaultLicenseXml.CreateAttribute("type");
            attr.Value = "information";
            element.Attributes.Append(attr);
            attr = defaultLicenseXml.CreateAttribute("name");
            attr.Value = "PUBLISH_DATE";
            element.Attributes.Append(attr);
            // The yyyy/M/d format gives no leading zeros for month and day, and / is replaced by
            // the current culture's date separator.
            elementData = defaultLicenseXml.CreateCDataSection(DateTime.Now.ToString("yyyy/M/d"));
            element.AppendChild(elementData);
            node.AppendChild(element);

            OSInformation osInfo = OSInformation.getInstance();

            // OSタイプ(クライアント：CLIENT/サーバ：SERVER)
            element = defaultLicenseXml.CreateElement("property", NS_URI);
            attr = defaultLicenseXml.CreateAttribute("type");
            attr.Value = "information";
            element.Attributes.Append(attr);
            attr = defaultLicenseXml.CreateAttribute("name");
            attr.Value = "OS_TYPE";
            element.Attributes.Append(attr);
            // Maps the detected OS type to a fixed name; any other value is sent as UNKNOWN.
            switch (osInfo.OSType)
            {
                case OSInformation.OS_TYPE.CLIENT:
                    elementData = defaultLicenseXml.CreateCDataSection("CLIENT");
                    break;
                case OSInformation.OS_TYPE.SERVER:
                    elementData = defaultLicenseXml.CreateCDataSection("SERVER");
                    break;
                case OSInformation.OS_TYPE.EMBEDED_CLIENT:
                    elementData = defaultLicenseXml.CreateCDataSection("EMBEDED_CLIENT");
                    break;
                case OSInformation.OS_TYPE.EMBEDED_SERVER:
                    elementData = defaultLicenseXml.CreateCDataSection("EMBEDED_SERVER");
                    break;
                default:
                    elementData = defaultLicenseXml.CreateCDataSection("UNKNOWN");
                    break;
            }
            element.AppendChild(elementData);
            node.AppendChild(element);

            // OS名称
            element = defaultLicenseXml.CreateElement("property", NS_URI);
            attr = defaultLicenseXml.CreateAttribute("type");
            attr.Value = "information";
            element.Attributes.Append(attr);
            attr = defaultLicenseXml.CreateAttribute("name");
            attr.Value = "OS_PRODUCT_NAME";
            element.Attributes.Append(attr);
            elementData = defaultLicenseXml.CreateCDataSection(osInfo.ProductName);
            element.AppendChild(elementData);
            node.AppendChild(element);

            // OSエディション名
            element = defaultLicenseXml.CreateElement("property", NS_URI);
            attr = defaultLicenseXml.CreateAttribute("type");
            attr.Value = "information";
            element.Attributes.Append(attr);
            attr = defaultLicenseXml.CreateAttribute("name");
            attr.Value = "OS_EDITION";
            element.Attributes.Append(attr);
            elementData = defaultLicenseXml.CreateCDataSection(osInfo.EditionName);
            element.AppendChild(elementData);
            node.AppendChild(element);

            // OSアーキテクチャ
            element = defaultLicenseXml.CreateElement("property", NS_URI);
            attr = defaultLicenseXml.CreateAttribute("type");
            attr.Value = "information";
            element.Attributes.Append(attr);
            attr = defaultLicenseXml.CreateAttribute("name");
            attr.Value = "OS_ARCHITECTURE";
            element.Attributes.Append(attr);
            elementData = defaultLicenseXml.CreateCDataSection(osInfo.ArchitectureName);
            element.AppendChild(elementData);
            node.AppendChild(element);

            // OSメジャーバージョン
            element = defaultLicenseXml.CreateElement("property", NS_URI);
            attr = defaultLicenseXml.CreateAttribute("type");
            attr.Value = "information";
            element.Attributes.Append(attr);
            attr = defaultLicenseXml.CreateAttribute("name");
            attr.Value = "OS_MAJOR_VERSION";
            element.Attributes.Append(attr);
            elementData = defaultLicenseXml.CreateCDataSection(osInfo.MajorVersionString);
            element.AppendChild(elementData);
            node.AppendChild(element);

            // OSマイナーバージョン
            element = defaultLicenseXml.CreateElement("property", NS_URI);
            attr = defaultLicenseXml.CreateAttribute("type");
            attr.Value = "information";
            element.Attributes.Append(attr);
            attr = defaultLicenseXml.CreateAttribute("name");
            attr.Value = "OS_MINOR_VERSION";
            element.Attributes.Append(attr);
            elementData = defaultLicenseXml.CreateCDataSection(osInfo.MinorVersionString);
            element.AppendChild(elementData);
            node.AppendChild(element);

            // OSビルド番号
            element = defaultLicenseXml.CreateElement("property", NS_URI);
            attr = defaultLicenseXml.CreateAttribute("type");
            attr.Value = "information";
            element.Attributes.Append(attr);
            attr = defaultLicenseXml.CreateAttribute("name");
            attr.Value = "OS_BUILD_NUMBER";
            element.Attributes.Append(attr);
            elementData = defaultLicenseXml.CreateCDataSection(osInfo.BuildNumberString);
            element.AppendChild(elementData);
            node.AppendChild(element);

            // OSサービスパックのメジャーバージョン
            element = defaultLicenseXml.CreateElement("property", NS_URI);
            attr = defaultLicenseXml.CreateAttribute("type");
            attr.Value = "information";
            element.Attributes.Append(attr);
            attr = defaultLicenseXml.CreateAttribute("name");
            attr.Value = "OS_SERVICPACK_MAJOR_VERSION";
            element.Attributes.Append(attr);
            elementData = defaultLicenseXml.CreateCDataSection(osInfo.ServicePackMajorVersionString);
            element.AppendChild(elementData);
            node.AppendChild(element);

            // OSサービスパックのマイナーバージョン
            element = defaultLicenseXml.CreateElement("property", NS_URI);
            attr = defaultLicenseXml.CreateAttribute("type");
            attr.Value = "information";
            element.Attributes.Append(attr);
            attr = defaultLicenseXml.CreateAttribute("name");
            attr.Value = "OS_SERVICPACK_MINOR_VERSION";
            element.Attributes.Append(attr);
            elementData = defaultLicenseXml.CreateCDataSection(osInfo.ServicePackMinorVersionString);
            element.AppendChild(elementData);
            node.AppendChild(element);

            // OSプラットフォーム番号
            element = defaultLicenseXml.CreateElement("property", NS_URI);
            attr = defaultLicenseXml.CreateAttribute("type");
            attr.Value = "information";
            element.Attributes.Append(attr);
            attr = defaultLicenseXml.CreateAttribute("name");
            attr.Value = "OS_PLATFORM_ID";
            element.Attributes.Append(attr);
            elementData = defaultLicenseXml.CreateCDataSection(osInfo.PlatformIdString);
            element.AppendChild(elementData);
            node.AppendChild(element);

            // OSプロセッサタイプ
            element = defaultLicenseXml.CreateElement("property", NS_URI);
            attr = defaultLicenseXml.CreateAttribute("type");
            attr.Value = "information";
            element.Attributes.Append(attr);
            attr = defaultLicenseXml.CreateAttribute("name");
            attr.Value = "OS_PROCESSOR_TYPE";
            element.Attributes.Append(attr);
            elementData = defaultLicenseXml.CreateCDataSection(osInfo.ProcessorTypeString);
            element.AppendChild(elementData);
            node.AppendChild(element);


            // OS製品種別
            element = defaultLicenseXml.CreateElement("property", NS_URI);
            attr = defaultLicenseXml.CreateAttribute("type");
            attr.Value = "information";
            element.Attributes.Append(attr);
            attr = defaultLicenseXml.CreateAttribute("name");
            attr.Value = "OS_PRODUCT_TYPE";
            element.Attributes.Append(attr);
            elementData = defaultLicenseXml.CreateCDataSection(osInfo.ProductTypeString);
            element.AppendChild(elementData);
            node.AppendChild(element);

            // OS拡張情報
            element = defaultLicenseXml.CreateElement("property", NS_URI);
            attr = defaultLicenseXml.CreateAttribute("type");
            attr.Value = "information";
            element.Attributes.Append(attr);
            attr = defaultLicenseXml.CreateAttribute("name");
            attr.Value = "OS_SUITE_MASK";
            element.Attributes.Append(attr);
            elementData = defaultLicenseXml.CreateCDataSection(osInfo.SuiteMaskString);
            element.AppendChild(elementData);
            node.AppendChild(element);

            // Windows Storage Server R2 ?
            element = defaultLicenseXml.CreateElement("property", NS_URI);
            attr = defaultLicenseXml.CreateAttribute("type");
            attr.Value = "information";
            element.Attributes.Append(attr);
            attr = defaultLicenseXml.CreateAttribute("name");
            attr.Value = "OS_R2";
            element.Attributes.Append(attr);
            elementData = defaultLicenseXml.CreateCDataSection(osInfo.SMServerR2ResultString);
            element.AppendChild(elementData);
            node.AppendChild(element);

            // Windowsのバージョン情報の取得
            List<Win32_OperatingSystem.Key> keys = new List<Win32_OperatingSystem.Key>();
            keys.Add(Win32_OperatingSystem.Key.Name);
            keys.Add(Win32_OperatingSystem.Key.Caption);
            // Dictionary indexing throws KeyNotFoundException if the query result lacks the Name
            // or Caption key.
            Dictionary<Win32_OperatingSystem.Key, string> result = Win32_OperatingSystem.select(keys);

            string nameN = result[Common.license.Win32_OperatingSystem.Key.Name];
            string captionN = result[Common.license.Win32_OperatingSystem.Key.Caption];



            element = defaultLicenseXml.CreateElement("property", NS_URI);
            attr = defaultLicenseXml.CreateAttribute("type");
            attr.Value = "information";
            element.Attributes.Append(attr);
            attr = defaultLicenseXml.CreateAttribute("name");
            attr.Value = "OS_CAPTION";
            element.Attributes.Append(attr);
            // OS_CAPTION carries the Name value returned by the query.
            elementData = defaultLicenseXml.CreateCDataSection(nameN);
            element.AppendChild(elementData);
            node.AppendChild(element);

            // OEMの識別
            OEMInformations.OEM oem = OEMInformations.detectOEM();
            string oemName = OEMInformations.getOEMString(oem);
            // SYSTEM_CAPTION is added only when an OEM name is returned; a null name leaves it
            // out.
            if (oemName != null)
            {
                // OEMのバージョン情報
                element = defaultLicenseXml.CreateElement("property", NS_URI);
                attr = defaultLicenseXml.CreateAttribute("type");
                attr.Value = "information";
                element.Attributes.Append(attr);
                attr = defaultLicenseXml.CreateAttribute("name");
                attr.Value = "SYSTEM_CAPTION";
                element.Attributes.Append(attr);
                elementData = defaultLicenseXml.CreateCDataSection(oemName);
                element.AppendChild(elementData);
                node.AppendChild(element);
            }

            // デフォルトライセンスのエンコードされたコンテンツを取得
            content = cacheData.getDefaultLData().signedData.ContentInfo.Content.ToArray();
            string contentBase64Str = Convert.ToBase64String(content);

            // デフォルトライセンスをプロパティにセット
            element = defaultLicenseXml.CreateElement("property", NS_URI);
            attr = defaultLicenseXml.CreateAttribute("type");
            attr.Value = "information";
            element.Attributes.Append(attr);
            attr = defaultLicenseXml.CreateAttribute("name");
            attr.Value = "DEFAULT_LICENSE";
            element.Attributes.Append(attr);
            elementData = defaultLicenseXml.CreateCDataSection(contentBase64Str);
            element.AppendChild(elementData);
            node.AppendChild(element);




            // 追加ライセンスを取得
            if (cacheData.isLoadExtra())
            {
                // The extra license's signed content is included as stored, Base64 encoded, only
                // when an extra license is loaded.
                byte[] extraLicenseContent = cacheData.getExtraLData().signedData.ContentInfo.Content.ToArray();
                string extraLicenseBase64Str = Convert.ToBase64String(extraLicenseContent);

                // 追加ライセンスをプロパティにセット
                element = defaultLicenseXml.CreateElement("property", NS_URI);
                attr = defaultLicenseXml.CreateAttribute("type");
                attr.Value = "information";
                element.Attributes.Append(attr);
                attr = defaultLicenseXml.CreateAttribute("name");
                attr.Value = "EXTRA_LICENSE";
                element.Attributes.Append(attr);
                elementData = defaultLicenseXml.CreateCDataSection(extraLicenseBase64Str);
                element.AppendChild(elementData);
                node.AppendChild(element);
            }
            // XML文字列を取得
            string xmlStr = defaultLicenseXml.InnerXml;

            // XMLコンテンツをエンコード
            byte[] rowData = Encoding.UTF8.GetBytes(xmlStr);
            // Encrypted with the same RootCA resource that was used to decrypt the default
            // content.
            byte[] encodeData = CryptUtil.encrypt(rowData, AgentService.Properties.Resources.RootCA);


            // Base64転換
            string licenseData64Str =
                    Utils.encodeData(encodeData, "LICENSE REQUEST", 64);

            // ヘッダー追加
            List<string> options = new List<string>();
            options.Add("DESCRIPTION:VVAULT AUDIT License Request");
            options.Add("SERVER_NAME:" + Environment.MachineName);

            // The output time uses the invariant culture so the header format does not depend on
            // regional settings, unlike PUBLISH_DATE above.
            options.Add("OUTPUT_DATE:" + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture));
            if (licenseCode != null)
            {
                options.Add("LICENSE_CODE:" + licenseCode);
            }

            string headerStr = Utils.createHedderString("HEADER INFOMATION", options);

            // Header text comes first, followed by the encoded body.
            return headerStr + licenseData64Str;
        }

        private string getLicenseNodeId()
        {
            // Returns the licensed node ID, the value that setStatusStore and checkNodeValidity
            // compare against.
            return cacheData.getLicensedNodeId();
        }


        /// <summary>
        /// Chooses which system node ID goes into a request: the first when no OEM system is
        /// detected, the second otherwise.
        /// </summary>
        private string getUniqueNodeString()
        {
            // OEMシステムインストール済みか
            OEMInformations.OEM oem = OEMInformations.detectOEM();
            if (OEMInformations.OEM.NONE.Equals(oem))
            {
                return cacheData.getSystemNodeId();
            }
            else
            {
                return cacheData.getSystemNodeId2();
            }
        }


        private string getSIDBasedUniqueNodeString()
        {
            // This SID-based ID is sent as SID_BASED_NODE_ID and serves as the last fallback in
            // checkNodeValidity.
            return cacheData.getSystemNodeIdBySID();
        }

        /// <summary>
        /// Prefers the LICENSE_TYPE information property. When a lookup throws
        /// UnsupportedPropertyException, the product code decides: a PERSONAL_EDITION prefix gives
        /// continuance, a PROFESSIONAL_EDITION prefix gives subscription, and anything else gives
        /// basic. If PRODUCT_CODE itself is missing, productCode stays empty and the result is
        /// basic. NoLicenseException and other errors are not caught.
        /// </summary>
        public string getLicenseType()
        {
            string type = "";
            string productCode = "";
            try
            {
                productCode = getInformationValue(Common.license.PropertyKeys.Info.PRODUCT_CODE);
                type = getInformationValue("LICENSE_TYPE");
            }
            catch (UnsupportedPropertyException)
            {
                // LICENSE_TYPEが存在しない場合、プロダクトコードから継続か更新かを判断
                logger.Warn("LICENSE_TYPEキーが取得できないライセンス");

                if (productCode.StartsWith(LicenseManager.PERSONAL_EDITION))
                {
                    type = LicenseManager.CONTINUANCE;
                }
                else if (productCode.StartsWith(LicenseManager.PROFESSIONAL_EDITION))
                {
                    type = LicenseManager.SUBSCRIPTION;
                }
                else
                {
                    type = LicenseManager.BASIC;
                }
            }
            return type;
        }

        /// <summary>
        /// ライセンスのノードIDとシステムのIDのチェック
        /// </summary>
        /// <returns>相違ない場合にはtrueを返却</returns>
        public bool checkNodeValidity()
        {
            // With no extra license the check passes by default. Otherwise the extra license must
            // be valid and its node ID must equal either system node ID. Failing that, a match of
            // the SID-based IDs still passes, and any exception while reading those IDs leaves the
            // result false.
            bool isValid = true;

            // 追加ライセンスが設定されている場合は追加ライセンスの情報を参照しノードIDをチェックする。
            if (cacheData.isLoadExtra())
            {
                LData licenseData = cacheData.getExtraLData();

                isValid = licenseData.isValid;

                if (isValid)
                {
                    // NodeIdチェック
                    string licensedNodeId = cacheData.getLicensedNodeId();
                    string systemNodeId = cacheData.getSystemNodeId();
                    string systemNodeId2 = cacheData.getSystemNodeId2();
                    isValid = licensedNodeId.Equals(systemNodeId) || licensedNodeId.Equals(systemNodeId2);

                    if (!isValid)
                    {
                        try
                        {
                            string sidNodeId = cacheData.getLicensedSIDBasedNodeId();
                            string systemNodeIdBySID = cacheData.getSystemNodeIdBySID();
                            isValid = sidNodeId.Equals(systemNodeIdBySID);
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
            }
            return isValid;
        }



        public void validate()
        {
            // Any status other than NORMAL becomes an InvalidLicenseException that carries the
            // status message.
            LicenseErrorStatus status = getValidateResult();

            if (status != LicenseErrorStatus.NORMAL)
                throw new InvalidLicenseException(status.getMessage());
        }

        /// <summary>
        /// Returns the first failing check. With an extra license the checks are, in order: invalid
        /// data, expired validity, node ID mismatch, and, for continuance licenses with a status
        /// loaded, invalid status data and missing or badly ordered dates. With only the default
        /// license the checks are invalid data or expired validity. With neither license it returns
        /// NO_USE_LICENSE.
        /// </summary>
        public LicenseErrorStatus getValidateResult()
        {
            // 追加ライセンスが設定されている場合は追加ライセンスの情報を参照しチェックする。
            if (cacheData.isLoadExtra())
            {
                // DATチェック
                if (!cacheData.getExtraLData().isValid)
                {
                    return LicenseErrorStatus.EXTRA_DAT;
                }


                // An empty VALIDITY becomes null, and a missing one stays null, before
                // Utils.checkValidity decides; the default branch below passes an empty string
                // through unchanged.
                string validity = null;
                try
                {
                    validity = getInformationValue(Common.license.PropertyKeys.Info.VALIDITY);
                    if (validity == "")
                        validity = null;
                }
                catch (UnsupportedPropertyException)
                {
                }

                if (!Utils.checkValidity(null, validity))
                {
                    return LicenseErrorStatus.EXPIRE_LICENSE;
                }

                // NodeIdチェック
                if (!checkNodeValidity())
                {
                    return LicenseErrorStatus.INVALID_NODEID;
                }

                // A continuance license with no status file counts as within its period and
                // reaches NORMAL.
                string licenseType = getLicenseType();
                // 継続の場合
                if (licenseType.Equals(LicenseManager.CONTINUANCE))
                {
                    // ステータスファイルが無い場合は有効期限内の状態
                    if (cacheData.isLoadStatus())
                    {
                        if (!cacheData.getStatusLData().isValid)
                        {
                            return LicenseErrorStatus.STATUS_DAT;
                        }

                        // These values come through getLicenseProperty, which reads the status
                        // document first, so the dates normally come from the saved status. An
                        // UnsupportedPropertyException escaping the lookup is not caught here; an
                        // empty value returns UNSUPPORTED_STATUS_SAVE_TIME.
                        string sTime = getInformationValue(PropertyKeys.Info.STATUS_SAVE_TIME);

                        if (sTime == null || sTime.Equals(""))
                        {
                            return LicenseErrorStatus.UNSUPPORTED_STATUS_SAVE_TIME;
                        }
                        // ParseExact throws FormatException unless the text matches yyyy/M/d HH:mm
                        // exactly, with a 24-hour time.
                        DateTime statusSaveTime =
                            DateTime.ParseExact(sTime, "yyyy/M/d HH:mm", CultureInfo.InvariantCulture);


                        string sStart = getInformationValue(PropertyKeys.Info.LICENSE_START_DATE);
                        if (sStart == null || sStart.Equals(""))
                        {
                            return LicenseErrorStatus.UNSUPPORTED_LICENSE_START_DATE;
                        }
                        DateTime licenseStartDate = DateTime.ParseExact(sStart,
                                                                        "yyyy/M/d", CultureInfo.InvariantCulture);

                        string sEnd = getInformationValue(PropertyKeys.Info.LICENSE_END_DATE);
                        if (sEnd == null || sEnd.Equals(""))
                        {
                            return LicenseErrorStatus.UNSUPPORTED_LICENSE_END_DATE;
                        }
                        DateTime licenseEndDate = DateTime.ParseExact(sEnd,
                                                                      "yyyy/M/d", CultureInfo.InvariantCulture);

                        // The start and end dates parse to midnight, so a save time at any hour of
                        // the start day already counts as later than the start and yields
                        // NEXT_BOOT_DATE. The end check is reached only when the save time is not
                        // after the start.
                        if (statusSaveTime.CompareTo(licenseStartDate) > 0)
                        {
                            return LicenseErrorStatus.NEXT_BOOT_DATE;
                        }
                        if (statusSaveTime.CompareTo(licenseEndDate) > 0)
                        {
                            return LicenseErrorStatus.NEXT_BOOT_DATE_END;
                        }
                        if (licenseStartDate.CompareTo(licenseEndDate) > 0)
                        {
                            return LicenseErrorStatus.START_END_DATE;
                        }
                    }
                }
            }
            else if (cacheData.isLoadDefault())
            {
                // DATチェック
                if (!cacheData.getDefaultLData().isValid)
                {
                    return LicenseErrorStatus.DEFAULT_DAT;
                }

                string validity = null;
                try
                {
                    validity = getInformationValue(Common.license.PropertyKeys.Info.VALIDITY);
                }
                catch (UnsupportedPropertyException)
                {
                }

                // Only the validity period is checked for the default license; node IDs and status
                // dates are not.
                if (!Utils.checkValidity(null, validity))
                {
                    return LicenseErrorStatus.EXPIRE_DEFAULT_LICENSE;
                }
            }
            else
            {
                return LicenseErrorStatus.NO_USE_LICENSE;
            }


            return LicenseErrorStatus.NORMAL;
        }

        /// <summary>
        /// ライセンス期限確認
        /// </summary>
        /// <returns>ライセンス期限がまもなく切れることを通知する文字列</returns>
        public string confirmationExtraAlert()
        {
            // Returns a remaining-days message only for a valid extra continuance license with a
            // valid status loaded, while today is after the start date and not after the end date.
            // Every other case throws NoLicenseException or InvalidLicenseException, so callers
            // treat an exception as no alert.
            if (cacheData.isLoadExtra())
            {
                // DATチェック
                if (!cacheData.getExtraLData().isValid)
                {
                    throw new InvalidLicenseException();
                }
            }
            else
            {
                throw new NoLicenseException();
            }
            //継続でステータスファイルが存在する場合
            string licenseType = getLicenseType();
            if (!licenseType.Equals(LicenseManager.CONTINUANCE))
                throw new NoLicenseException();

            if (cacheData.isLoadStatus())
            {
                if (!cacheData.getStatusLData().isValid)
                {
                    throw new InvalidLicenseException();
                }

                DateTime licenseStartDate = DateTime.Now;
                DateTime licenseEndDate = DateTime.Now;
                DateTime nowDate = DateTime.Now;
                // Formatting and reparsing strips the time of day, so today is compared by date
                // only.
                DateTime nowDateNoTime = DateTime.Parse(nowDate.ToString("yyyy/MM/dd"));

                try
                {
                    // DateTime.Parse uses the current culture here, unlike ParseExact in
                    // getValidateResult. A missing or unparsable date becomes
                    // InvalidLicenseException.
                    licenseStartDate =
                        DateTime.Parse(getInformationValue(PropertyKeys.Info.LICENSE_START_DATE));
                }
                catch (UnsupportedPropertyException)
                {
                    throw new InvalidLicenseException();
                }
                catch (System.ArgumentNullException)
                {
                    throw new InvalidLicenseException();
                }
                catch (System.FormatException)
                {
                    throw new InvalidLicenseException();
                }
                try
                {
                    licenseEndDate =
                        DateTime.Parse(getInformationValue(PropertyKeys.Info.LICENSE_END_DATE));
                }
                catch (UnsupportedPropertyException)
                {
                    throw new InvalidLicenseException();
                }
                catch (System.ArgumentNullException)
                {
                    throw new InvalidLicenseException();
                }
                catch (System.FormatException)
                {
                    throw new InvalidLicenseException();
                }
                // 現在日時が開始より先で終了を過ぎていない場合、まもなく切れることを通知する
                if (nowDateNoTime.CompareTo(licenseStartDate) > 0 && !(nowDateNoTime.CompareTo(licenseEndDate) > 0))
                {
                    // span.Days counts whole days to the end date: an end date three days after
                    // today gives 3, and on the end date itself the message says 0.
                    System.TimeSpan span = licenseEndDate - nowDateNoTime;

                    return "ライセンスの有効期限があと" + span.Days.ToString() + "日です";
                }
                // Reached when today is on or before the start date, or after the end date; no
                // alert is produced.
                throw new NoLicenseException();
            }
            // Without a loaded status the call throws InvalidLicenseException.
            throw new InvalidLicenseException();
        }
    }
}
