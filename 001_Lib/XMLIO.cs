/*
 * Reads and writes one XMLFile-derived object as XML at a fixed path. Read deserializes with DTDs
 * prohibited. Write serializes into a randomly named file in the same directory, then swaps it in
 * with File.Replace and keeps a ".bk" backup, or moves it into place when there is no target yet.
 * The finally block removes the temporary file if it is still there.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;


namespace Common
{
    public class XMLIO<T> where T : XMLFile
    {
        private string filePath = null;

        public XMLIO(string filePath)
        {
            if (filePath == null || filePath.Equals("")) throw new ArgumentNullException("filePath");
            this.filePath = filePath;
        }
        public T Read()
        {
            // A missing file raises ArgumentException rather than FileNotFoundException.
            if (!File.Exists(filePath)) throw new ArgumentException("指定されたファイルは存在しません。" + filePath);

            // FileMode.Open | FileMode.Open is simply Open. FileShare.ReadWrite lets the read
            // proceed while another stream has the file open.
            using (FileStream fs = new FileStream(filePath, FileMode.Open | FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));   //XMLファイルのデシリアライズ
                XmlReaderSettings readerSettings = new XmlReaderSettings();
                readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                readerSettings.XmlResolver = null;
                using (XmlReader reader = XmlReader.Create(fs, readerSettings))
                {
                    return (T)serializer.Deserialize(reader);
                }
            }
        }

        public void Write(T setting)
        {
            if (filePath == null) throw new ArgumentException("filePathがnull");
            if (setting == null) throw new ArgumentException("settingがnull");
            string basedir = Path.GetDirectoryName(filePath);
            // A bare file name gives an empty basedir, so the temporary file and backup go to the
            // current directory.
            if (!string.IsNullOrEmpty(basedir)) Directory.CreateDirectory(basedir);     //親ディレクトリがなければ作る
            //テンポラリファイル
            string tmpFilename = null;
            // Retries until the random name is not already taken in the directory.
            do
            {
                tmpFilename = Path.Combine(basedir, Path.GetRandomFileName());
            } while (File.Exists(tmpFilename));
            try
            {
                using (FileStream fs = new FileStream(tmpFilename, FileMode.Create,
                                        FileAccess.ReadWrite, FileShare.Read, 8192,
                                                                FileOptions.WriteThrough))
                {
                    // Uses the object's runtime type, so fields of a derived class are written
                    // too.
                    XmlSerializer serializer = new XmlSerializer(setting.GetType());    //XMLファイルのシリアライズ
                    serializer.Serialize(fs, setting);
                    fs.Close();
                }
                // For "conf/app.xml" the backup is "conf/app.bk", and only one backup is kept.
                string bkup = Path.Combine(basedir, Path.GetFileNameWithoutExtension(filePath) + ".bk");
                if (File.Exists(bkup)) File.Delete(bkup);
                // File.Replace puts the new content in place and keeps the previous file as the
                // backup.
                if (File.Exists(filePath)) File.Replace(tmpFilename, filePath, bkup);
                else File.Move(tmpFilename, filePath);
            }
            finally
            {
                // After a successful replace or move the temporary file no longer exists, so this
                // deletes something only when a step above failed.
                if (File.Exists(tmpFilename)) File.Delete(tmpFilename);
            }
        }

    }
}
