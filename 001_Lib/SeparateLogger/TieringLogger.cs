/*
 * Logs a tiering failure at error level, with the id, file path and source and target drive paths
 * on one formatted line. The log4net logger is named after this class, found through reflection
 * inside the static field initializer.
 */
using System.Reflection;

namespace SeparateLogger
{
    public class TieringLogger
    {
        #region ILog対応

        // ILog取得用
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Tieringにてエラーが発生した場合に出力するログ
        /// </summary>
        public static void Error(string id, string fullPath, string fromDrivePath, string toDrivePath)
        {
            logger.ErrorFormat("id={0}, fullPath={1}, fromDrive={2}, toDrive={3}",
                                id, fullPath, fromDrivePath, toDrivePath);
        }

        #endregion

    }
}
