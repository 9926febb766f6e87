/*
 * Holds the PostgreSQL connection settings. Only CryptedPassword is written to the XML:
 * planePassword encrypts on set and decrypts on get, with User_id as the key. ToPlaneString builds
 * a connection string with the password in plain text. The string constructor reads one back,
 * which restores the server, port, database, user, password and command timeout but none of the
 * other fields.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Xml.Serialization;
using Common;

namespace Bravolia.Audit
{
    /// <summary>
    /// DBサーバ（PostgreSQL）の設定。パスワードはユーザIDを鍵に暗号化して保存する
    /// </summary>
    [Serializable]
    public class DBSetting
    {
        public string Server = "127.0.0.1";
        public int Port = 5432;
        public string Database = "vaudit";
        public string User_id = "vaudit";
        /// <summary>
        /// Null or empty means there is no password; planePassword then returns "".
        /// </summary>
        public string CryptedPassword = null;
        /// <summary>PostgreSQL のインストールフォルダ（bin に pg_ctl, pg_dump, pg_restore）</summary>
        public string DB_Install_Dir = "";
        /// <summary>PostgreSQL のデータフォルダ</summary>
        public string DB_Data_Dir = "";
        /// <summary>SQLのタイムアウト[秒]（0 は無制限）</summary>
        public int CommandTimeout = 0;
        public int CSVOutputCommandTimeout = 0;
        public int CreatePgrnIndexCommandTimeout = 0;

        public DBSetting()
        {
        }

        /// <summary>ToPlaneString の文字列から作る</summary>
        public DBSetting(string planeString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = planeString;
            Server = (string)builder["Server"];
            // The indexer throws ArgumentException for a key that is absent, and int.Parse throws
            // on a non-numeric port.
            Port = int.Parse((string)builder["Port"]);
            Database = (string)builder["Database"];
            User_id = (string)builder["User Id"];
            // Must come after User_id: the setter encrypts with the current User_id, so reversing
            // the order would encrypt under the default user.
            planePassword = (string)builder["Password"];
            CommandTimeout = int.Parse((string)builder["Command Timeout"]);
        }

        [XmlIgnore]
        public string planePassword
        {
            // Decryption uses whatever User_id holds now, so changing User_id after the password
            // was set means the stored value is decrypted with a different key.
            get { return string.IsNullOrEmpty(CryptedPassword) ? "" : CryptUtil.decryptString(CryptedPassword, User_id); }
            // Setting null or "" clears CryptedPassword instead of encrypting an empty string.
            set { CryptedPassword = string.IsNullOrEmpty(value) ? null : CryptUtil.encryptString(value, User_id); }
        }

        /// <summary>PostgreSQL サーバの実行ファイル</summary>
        public string PostgreExePath
        {
            // With DB_Install_Dir "C:\pg" this is C:\pg\bin\postgres.exe; an empty DB_Install_Dir
            // gives the relative path bin\postgres.exe.
            get { return Path.Combine(DB_Install_Dir, "bin", "postgres.exe"); }
        }

        /// <summary>パスワードを平文で含む接続文字列（子プロセスへ渡す）</summary>
        public string ToPlaneString()
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder["Server"] = Server;
            builder["Port"] = Port.ToString();
            builder["Database"] = Database;
            builder["User Id"] = User_id;
            // Decrypts here, so the returned string carries the plain password.
            builder["Password"] = planePassword;
            builder["Command Timeout"] = CommandTimeout.ToString();
            return builder.ConnectionString;
        }

        /// <summary>Npgsql の接続文字列</summary>
        public string createConnectionStr()
        {
            return ToPlaneString();
        }

        public object copyObj()
        {
            // All fields are strings or ints, so the memberwise copy is independent of the
            // original.
            return MemberwiseClone();
        }
    }
}
