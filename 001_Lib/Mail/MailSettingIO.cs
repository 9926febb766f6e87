/*
 * Persists a single MailSetting as XML in a file named Mail.conf and keeps a static cached copy
 * for the file chosen by setDir. setDir must run first: it checks that the file can be opened,
 * creates it empty if absent, and only then stores the path. read() serves a copy of the cache
 * once one exists and loads from disk otherwise, while read(path, password) and reRead always
 * reload. write and every successful load of the configured path refresh the cache. All state is
 * static and shared by the whole process.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Common;
using Common.Mail;

namespace Common.Mail
{
    public class MailSettingIO
    {
        /// <summary>
        /// GetLogger names this logger after MailSettingIO because it runs in the class's static
        /// initializer.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger();

        public static readonly string filename = "Mail.conf";
        private static string filePath = "";

        /// <summary>
        /// Cached setting for filePath only; other paths never touch it.
        /// </summary>
        private static MailSetting setting = null;
        /// <summary>
        /// 取り扱うディレクトリをセットする
        /// </summary>
        /// <param name="dirpath">取扱ディレクトリ</param>
        public static void setDir(string dirpath)
        {
            DirectoryInfo dir = new DirectoryInfo(dirpath);
            if (!dir.Exists) throw new DirectoryNotFoundException(dirpath);

            string fpath = dir.FullName + Path.DirectorySeparatorChar + filename;
            try
            {
                if (File.Exists(fpath))
                {
                    // Opening and disposing at once only proves the file can be read. A newly
                    // created empty file later makes read fail with an XmlException inside an
                    // InvalidOperationException, which read turns into a default MailSetting.
                    File.Open(fpath, FileMode.Open, FileAccess.Read, FileShare.Read).Dispose();
                }
                else
                {
                    File.Create(fpath).Dispose();
                }
            }
            catch (IOException e)
            {
                logger.Error("メール設定ファイルのアクセスに失敗", e);
                throw;
            }
            catch (Exception e)
            {
                logger.Error("メール設定ファイルのアクセスに失敗", e);
                throw new IOException("メール設定ファイルのアクセスに失敗", e);
            }
            // Assigned only after the checks pass, so a failed call keeps the previous directory.
            filePath = fpath;
        }

        public static void write(MailSetting data)
        {
            write(data, null, null);
        }
        /// <summary>
        /// 設定データをファイルへ書く
        /// </summary>
        /// <param name="data">設定データ</param>
        /// <param name="path">出力先ファイルパス指定（指定がなければ、setDir()で指定したところへ出力）</param>
        /// <param name="password">暗号化パスワード</param>
        public static void write(MailSetting data, string path, string password)
        {
            // Only null falls back to the setDir path; an explicit empty string is rejected by the
            // next check.
            if (path == null) path = filePath;
            if (path == null || path.Equals("")) throw new InvalidOperationException("設定ファイルのパスがセットされていません");
            XmlSerializer serializer = new XmlSerializer(typeof(MailSetting));   //XMLファイルのシリアライズ
            // FileMode.Create empties an existing file, and FileShare.None keeps other readers out
            // while it is written.
            Stream strm = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            try
            {
                // strm is reassigned to the encrypting wrapper, so the finally block disposes the
                // wrapper.
                if (password != null) strm = CryptUtil.getEncryptStream(strm, password);
                serializer.Serialize(strm, data);
            }
            finally
            {
                strm.Dispose();
            }
            // The caller's own object becomes the cache, not a copy, so later edits to data show
            // through read().
            if (path.Equals(filePath))
            {
                // Locks on the filePath string, the same object read() locks on.
                lock (filePath)
                {
                    setting = data;
                }
            }
        }

        /// <summary>
        /// Uses the cache when it is present and never decrypts.
        /// </summary>
        public static MailSetting read()
        {
            return read(null, null, false);
        }
        /// <summary>
        /// 設定ファイルから読む
        /// </summary>
        /// <param name="path">ファイルパス指定（指定がなければ、setDir()で指定したパス）</param>
        /// <param name="password">パスワードの暗号化を解除するパスワード（暗号化されていなければnull）</param>
        /// <returns></returns>
        public static MailSetting read(string path, string password)
        {
            return read(path, password, true);
        }

        /// <summary>
        /// 設定ファイルから読む内部関数
        /// </summary>
        /// <param name="path">null:setDirでセットしたパス</param>
        /// <param name="password">パスワードデコード用のパスワード</param>
        /// <param name="force">強制的に再読込</param>
        /// <returns></returns>
        private static MailSetting read(string path, string password, bool force)
        {
            MailSetting tmpset = null;
            try
            {
                if (path == null) path = filePath;
                // The non-short-circuit | gives the same result here: reload when there is no
                // cache or a reload is forced.
                if (setting == null | force)
                {
                    if (path == null || path.Equals("")) throw new InvalidOperationException("設定ファイルのパスがセットされていません");
                    XmlSerializer serializer = new XmlSerializer(typeof(MailSetting));
                    Stream strm = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    try
                    {
                        try
                        {
                            if (password != null) strm = CryptUtil.getDecryptStream(strm, password);
                            XmlReaderSettings readerSettings = new XmlReaderSettings();
                            // Prohibits DTDs and sets no resolver, so the file cannot pull in
                            // external entities.
                            readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                            readerSettings.XmlResolver = null;
                            tmpset = (MailSetting)serializer.Deserialize(XmlReader.Create(strm, readerSettings));
                            if (path.Equals(filePath))
                            {
                                lock (filePath)
                                {
                                    setting = tmpset;
                                }
                            }
                        }
                        catch (InvalidOperationException e)
                        {
                            logger.Warn("メール設定の読み込みでエラーが発生しました", e);
                            // Only malformed XML is tolerated. The caller gets a default
                            // MailSetting and the cache is reset, even when path is not the
                            // configured one. Any other InvalidOperationException is rethrown.
                            if (e.InnerException is System.Xml.XmlException)
                            {
                                tmpset = new MailSetting();
                                setting = new MailSetting();
                            }
                            else throw;
                        }
                    }
                    finally
                    {
                        strm.Dispose();
                    }
                }
                else
                {
                    lock (filePath)
                    {
                        // Hands out a copy, so changes made by the caller do not reach the cache.
                        tmpset = setting.copyObj();
                    }
                }
                return tmpset;
            }
            catch (Exception e)
            {
                // Every failure is logged at Error and rethrown; the malformed-XML case above is
                // logged at Warn and returns normally.
                logger.Error("メール設定の読み込みでエラーが発生しました", e);
                throw;
            }
        }

        public static MailSetting reRead()
        {
            // Forces a reload of the setDir file with no decryption.
            return read(null, null, true);
        }
    }
}
