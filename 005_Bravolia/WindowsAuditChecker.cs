using System.Diagnostics.Eventing.Reader;

namespace Bravolia.Audit
{
    /// <summary>
    /// windwosの設定がinfoedユーザ確認によるチェック
    /// </summary>
    public class WindowsAuditChecker
    {
        /// <summary>イベントログ名(セキュリティ)</summary>
        public const string ELOG_NAME_SECURITY = "Security";

        /// <summary>
        /// ログのサイズが指定サイズ以上かチェックする
        /// </summary>
        /// <param name="logName">イベントログ名</param>
        /// <param name="size">サイズ</param>
        /// <returns>true: 指定値と同じ場合、指定値より大きい場合　false 指定値以下の場合</returns>
        public static bool isLogSizeLarge(string logName, long size)
        {
            // An unknown log name throws from the constructor. Reading the Security log may also
            // need administrator rights.
            using (EventLogConfiguration elc = new EventLogConfiguration(logName))
            {
                // Equality counts as large.
                return elc.MaximumSizeInBytes >= size;
            }
        }

        /// <summary>
        /// ログオーバーフローの設定が指定値か判定する
        /// </summary>
        /// <param name="logName">イベントログ名</param>
        /// <param name="mode">ログオーバーフロー</param>
        /// <returns> true: 等しい場合、 false: 等しくない場合</returns>
        public static bool equalsLogOverflow(string logName, EventLogMode mode)
        {
            using (EventLogConfiguration elc = new EventLogConfiguration(logName))
            {
                // This is an exact match on the configured mode; no other mode is treated as
                // equivalent.
                return elc.LogMode == mode;
            }
        }

        /// <summary>
        /// 保存ファイルで使用するパスを取得する
        /// 引数で指定する対象ログ以外には%SystemRoot%\System32\Winevt\Logs\があることを確認済み
        /// </summary>
        /// <param name="logName"></param>
        /// <returns></returns>
        public static string getLogSavePath(string logName)
        {
            using (EventLogConfiguration elc = new EventLogConfiguration(logName))
            {
                // The returned path can contain unexpanded environment variables such as
                // %SystemRoot%. Expand them before using the path on disk.
                return elc.LogFilePath;
            }
        }
    }
}
