/*
 * Defines the basic settings: working, archive and CSV folders, the archive and CSV options, and
 * how DB registration behaves. Default folders are built from the folder holding this assembly.
 * The get*DmpFilePath methods build archive dump and log paths in Arc_Dir from a table's name.
 * DataMember orders fix the data-contract layout; the two job flags are left out of it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;

namespace Bravolia.Audit
{
    /// <summary>
    /// 全文検索インデックスの種類（ShareContentAccess の CreateFTSindex の番号。0:pg_bigm、1:PGroonga、2:pg_bigm（パス変換なし））
    /// </summary>
    public static class IndexType
    {
        /// <summary>
        /// Only this value has a named constant; 0 and 2 stay plain numbers.
        /// </summary>
        public const int PGROONGA = 1;
    }

    /// <summary>
    /// 基本設定（フォルダ、アーカイブ、CSV出力、DB登録）。フォルダの既定はインストールフォルダの下
    /// </summary>
    [Serializable]
    [DataContract]
    public class BasicSetting
    {
        /// <summary>
        /// Worked out once per process from the loaded assembly's location, so the default folders
        /// follow wherever this DLL is installed.
        /// </summary>
        private static readonly string instDirPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>EventSurveillant が書くCSVの一時フォルダ</summary>
        [DataMember(Order = 1)]
        public string Tmp_Dir = Path.Combine(instDirPath, "tmp");
        /// <summary>
        /// Fields without DataMember, such as EnableAutoArchive and EnableAutoCSVOut, are not part
        /// of the data contract.
        /// </summary>
        [DataMember(Order = 2)]
        public string Arc_Dir = Path.Combine(instDirPath, "archive");
        [DataMember(Order = 3)]
        public string Arc_Dir_NasUserName = "";
        [DataMember(Order = 4)]
        public string Arc_Dir_NasPassword = "";
        /// <summary>保存期間を過ぎたテーブルを自動でアーカイブする</summary>
        [DataMember(Order = 5)]
        public bool Arc_Maintenance_Exec = false;
        /// <summary>テーブルの保存期間[週]</summary>
        [DataMember(Order = 6)]
        public int Table_Maintenance_W = 4;
        [DataMember(Order = 7)]
        public bool IsAutoCSVOutput = false;
        [DataMember(Order = 8)]
        public string CSVOutputPath = Path.Combine(instDirPath, "csv");
        [DataMember(Order = 9)]
        public string CSVOutputNasUserName = "";
        [DataMember(Order = 10)]
        public string CSVOutputNasPassword = "";
        /// <summary>CSV出力でコードを文字に変換する</summary>
        [DataMember(Order = 11)]
        public bool CSVOutputIsConv = true;
        /// <summary>CSV出力で遡る日数</summary>
        [DataMember(Order = 12)]
        public int CSVOutputDays = 1;
        [DataMember(Order = 13)]
        public string CSVFilePrefix = "audit_";
        /// <summary>EventSurveillant に渡す共有アクセスの出力フィルタの名前（EventLogSetting）</summary>
        [DataMember(Order = 14)]
        public string ExportFilter_Share = "Share";
        [DataMember(Order = 15)]
        public PerformanceDelayMode DBRegDelayMode = PerformanceDelayMode.None;
        /// <summary>全文検索インデックスの種類（IndexType）</summary>
        [DataMember(Order = 16)]
        public int IndexType = 0;
        /// <summary>DB登録に失敗した一時ファイルを残す</summary>
        [DataMember(Order = 17)]
        public bool CanBackupErrorTemporaryFile = true;

        /// <summary>ジョブの状態（ビューアからは変えない）</summary>
        public bool EnableAutoArchive = true;
        public bool EnableAutoCSVOut = true;

        /// <summary>CreateFTSindex の番号</summary>
        public int ConvertedIndexType
        {
            // Returns the stored value unchanged.
            get { return IndexType; }
        }

        /// <summary>共有アクセスのテーブルのアーカイブ（ダンプ）ファイル。isExist:既存のアーカイブ（true）か作成先（false）か。どちらも同じパス</summary>
        public string getAuditDmpFilePath(EventLogTableBean bean, bool isExist)
        {
            // isExist does not change the result; table "t" gives Arc_Dir\t.dmp, with its log at
            // Arc_Dir\t.log.
            return Path.Combine(Arc_Dir, bean.getTableName() + ".dmp");
        }

        public string getAuditDmpLogFilePath(EventLogTableBean bean)
        {
            return Path.Combine(Arc_Dir, bean.getTableName() + ".log");
        }

        /// <summary>検知結果のテーブルのアーカイブ（ダンプ）ファイル</summary>
        public string getMonitoringDmpFilePath(EventLogTableBean bean)
        {
            // getTableNameAM gives the detection-result table's name, so these dumps sit in the
            // same Arc_Dir under another name than the share-access dumps.
            return Path.Combine(Arc_Dir, bean.getTableNameAM() + ".dmp");
        }

        public string getMonitoringDmpLogFilePath(EventLogTableBean bean)
        {
            return Path.Combine(Arc_Dir, bean.getTableNameAM() + ".log");
        }

        public object copyObj()
        {
            // Every field is a string, bool, int or enum, so the memberwise copy shares no mutable
            // state with the original.
            return MemberwiseClone();
        }
    }
}
