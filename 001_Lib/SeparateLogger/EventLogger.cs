/*
 * Writes a message to the Windows event log, either through a given EventLog or under a named
 * source. It mirrors the same message to a log4net logger at a level matched to the entry type.
 * The mirror runs in a finally block, so it happens even when the event log write throws, and that
 * exception still reaches the caller.
 */
using Common;
using System;
using System.Diagnostics;

namespace SeparateLogger
{

    public class EventLogger
    {
        #region ILog対応

        // ILog取得用
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(EventLogger));

        /// <summary>
        /// Separator printed on its own line after each mirrored message.
        /// </summary>
        private static readonly string LINE = "------------------------------------------------------------------";

        #endregion

        #region EventLog

        ///<summary>
        /// イベントログ出力用クラス
        ///</summary>
        public static void write(EventLog log, string message, EventLogEntryType type, int eventID)
        {
            try
            {
                log.WriteEntry(message, type, eventID);
            }
            finally
            {
                writeLog(message, type, eventID);
            }
        }

        ///<summary>
        /// イベントログ出力用クラス
        ///</summary>
        public static void write(string source, string message, EventLogEntryType type, int eventID)
        {
            try
            {
                EventLog.WriteEntry(source, message, type, eventID);
            }
            finally
            {
                writeLog(message, type, eventID);
            }
        }

        /// <summary>
        /// Puts eventID first, then the message, then the separator. For message "Disk full" and
        /// eventID 7, the log line reads "7 Disk full" followed by a newline and the dashes.
        /// </summary>
        private static string format = "{1} {0} {2}";

        /// <summary>
        /// イベントログ用ログライター
        /// </summary>
        /// <param name="message"></param>
        /// <param name="type"></param>
        /// <param name="eventID"></param>
        private static void writeLog(string message, EventLogEntryType type, int eventID)
        {
            // Any exception from log4net is swallowed, so mirroring cannot replace an exception
            // raised by the event log write.
            try
            {
                // Errors and failure audits go to Error, warnings to Warn, and information and
                // success audits to Info; any other value logs nothing.
                switch (type)
                {
                    case EventLogEntryType.Error:
                    case EventLogEntryType.FailureAudit:
                        logger.ErrorFormat(format, message, eventID, Environment.NewLine + LINE);
                        break;
                    case EventLogEntryType.Warning:
                        logger.WarnFormat(format, message, eventID, Environment.NewLine + LINE);
                        break;
                    case EventLogEntryType.Information:
                    case EventLogEntryType.SuccessAudit:
                        logger.InfoFormat(format, message, eventID, Environment.NewLine + LINE);
                        break;
                }
            }
            catch (Exception) { }
        }
        #endregion

    }
}
