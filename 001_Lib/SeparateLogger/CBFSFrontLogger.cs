/*
 * Writes an error entry when closing a stream fails, tagging the message with the given id and
 * passing the full path alongside it to the shared logger.
 */
using System;
using Common;

namespace SeparateLogger
{
    public class CBFSFrontLogger
    {
        #region ILog対応

        // ILog取得用
        private static readonly ILogger logger = LogManager.GetLogger();

        /// <summary>
        /// ストリームクローズにてエラーが発生した場合に出力するログ
        /// </summary>
        public static void StreamClosedError(string id, string fullPath)
        {
            string errMsg = String.Format("id={0} : ストリームのクローズ処理にてエラーが発生しました。", id);
            logger.Error(errMsg, fullPath);
        }

        #endregion

    }
}
