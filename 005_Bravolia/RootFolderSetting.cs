/*
 * Names of the configuration and data files, plus the paths of the inf and logs folders. Both
 * folder paths are resolved next to the assembly that contains these classes. getFileNameList
 * returns the three agent, log and managed-server config names; the restoration file name is
 * defined but not included in that list.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Bravolia.Audit
{
    /// <summary>
    /// Program Filesフォルダーのファイル設定
    /// </summary>
    public static class RootFolderSetting
    {
        /// <summary>
        /// 設定値ファイル名
        /// </summary>
        public const string AgentSettingFileName = "VVAULTAUDITAgent.config";
        /// <summary>
        /// ログ設定値ファイル名
        /// </summary>
        public const string AgentLogSettingFileName = "VVAULTAUDITAgentlog.config";
        /// <summary>
        /// 管理サーバ設定ファイル名
        /// </summary>
        public const string MAServersFileName = "VVAULTAUDITMAServers.config";
        /// <summary>
        /// データ復元設定ファイル名
        /// </summary>
        public const string RestorationFileName = "VVAULTAUDITRestoration.config";

        /// <summary>
        /// ロールバックしないファイルリストを返す
        /// </summary>
        /// <returns></returns>
        public static List<string> getFileNameList()
        {
            // A new list is built on each call, so a caller may modify it without affecting later
            // calls.
            return new List<string>()
            {
                AgentSettingFileName,
                AgentLogSettingFileName,
                MAServersFileName
            };
        }
    }

    /// <summary>
    /// inf フォルダのファイル設定
    /// </summary>
    public static class InfFolderSetting
    {
        #region プロパティ
        /// <summary>フォルダ名</summary>
        public const  string   FolderName = "inf";
        /// <summary>フォルダパス</summary>
        public static string FolderPath { get { return System.IO.Path.Combine(instDirPath, FolderName); } }
        /// <summary>
        /// Set once when the class is first used, from the directory of the assembly containing
        /// this class, not from the current working directory. FolderPath then combines it with the
        /// folder name on each access.
        /// </summary>
        private static string instDirPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        #endregion

        #region ファイル
        /// <summary>
        /// イベントログブックマークファイル名
        /// </summary>
        public const string EventlogBookmarkFileName = "Bookmark.ves"; //ブックマークファイル名
        /// <summary>
        /// イベントログ設定値ファイル名
        /// </summary>
        public const string EventlogSettingFileName = "ELSetting.ves";
        /// <summary>
        /// イベントログアーカイブ完了日時を残すファイル名
        /// </summary>
        public const string ArchiveBookmarkFileName = "Complete.ves";
        #endregion

        #region ファイル
        /// <summary>
        /// ユーザの所属グループファイル名
        /// </summary>
        public const string UserBelongGroupFileName = "Group.ves";
        #endregion
    }

    /// <summary>
    /// log フォルダのファイル設定
    /// </summary>
    public static class LogFolderSetting
    {
        #region プロパティ
        /// <summary>フォルダ名</summary>
        public const  string   FolderName = "logs";
        /// <summary>フォルダパス</summary>
        public static string FolderPath { get { return System.IO.Path.Combine(instDirPath, FolderName); } }
        /// <summary>
        /// Resolved the same way as InfFolderSetting, so both folders sit side by side under the
        /// assembly directory.
        /// </summary>
        private static string instDirPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        #endregion

        #region ファイル
        /// <summary>
        /// アーカイブされたログ一覧のCSV出力 tmp ファイル名
        /// </summary>
        public const string ArcListTmpFileName = "ArcDirList.tmp";
        /// <summary>
        /// アーカイブされたログ一覧のCSV出力ファイル名
        /// </summary>
        public const string ArcListFileName    = "ArcDirList.csv";
        #endregion
    }
}
