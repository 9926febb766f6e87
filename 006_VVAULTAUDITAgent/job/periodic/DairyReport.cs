/*
 * Sends a daily system report at the hour and minute set under ReportMail. exec reads yesterday's
 * and today's event counts and the current warning/obstacle list from the DB, and adds free and
 * total space of the DB data drive, plus the archive drive when archive maintenance is on. It then
 * writes the problem list and sends the message. A DB failure still produces a short report
 * holding one DB-error record, while any other error is only logged.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Common;
using Bravolia.Audit;
using Bravolia.Audit.DB;
using Bravolia.Audit.Message;
using System.Diagnostics;
using System.Timers;

namespace AgentService.job.periodic
{
    internal class DairyReport : TimerBase
    {
        private static Common.ILogger logger = Common.LogManager.GetLogger();
        /// <summary>
        /// Lazily created single instance.
        /// </summary>
        private static DairyReport instance = null;
        private const string dateFormat = "yyyy/MM/dd HH:mm:ss";
        /// <summary>ユーザのインスタンスを変更できない様コンストラクタは隠す</summary>
        private DairyReport()
        {
        }
        /// <summary>インスタンスを取得します。</summary>
        /// <returns>インスタンス</returns>
        public static DairyReport getInstance()
        {
            if (instance == null) instance = new DairyReport();
            return instance;
        }

        public void Start()
        {
            AgentSetting setting = Common.SettingManager.getInstance().getSetting<AgentSetting>();
            // The hour and minute are read from the settings each time Start is called.
            base.Start(setting.ReportMail.reportMailSendingHour, setting.ReportMail.reportMailSendingMinute);
        }
        protected override void exec(object state)
        {
            MessageData md = new MessageData();
            try
            {
                md.Subject = MessageUtil.createSubject("VVAULT AUDIT システムレポートメール");
                // Subject, event id 1 and Information type are set before any DB access, so the
                // reduced report in the DB-error branch reuses them.
                md.EventID = 1;
                md.EventType = EventLogEntryType.Information;

                AgentSetting setting = Common.SettingManager.getInstance().getSetting<AgentSetting>();
                DateTime now = DateTime.Now;
                // One day before now. Only its date is used, through convYMD and the heading.
                DateTime lastDay = now.AddDays(-1);
                //イベント情報の取得
                DataCountLogBean lastLog, currentLog;
                List<WarnObstacleBean> warnList = null;
                using (var m = new AuditDBManager())
                {
                    lastLog = m.getDataCountLog(typeof(ShareContentAccess).FullName, DataCountLogBean.convYMD(lastDay));
                    currentLog = m.getDataCountLog(typeof(ShareContentAccess).FullName, DataCountLogBean.convYMD(now));
                    // A day without a count record is replaced by a new DataCountLogBean instead
                    // of failing on null.
                    if (lastLog == null) lastLog = new DataCountLogBean();
                    if (currentLog == null) currentLog = new DataCountLogBean();
                    warnList = m.getWarnObstacleList(false, true);
                }
                StringBuilder sb = new StringBuilder();
                // Sum of both days, used only to decide the "no problems" text and the zero-events
                // warning below.
                int totalEventCount = lastLog.count_success + lastLog.count_failure + currentLog.count_success + currentLog.count_failure;
                sb.AppendLine("▼イベント情報");
                sb.AppendLine("　" + lastDay.ToString("yyyy/MM/dd"));
                // {0:#,0} adds group separators, so 1234567 is shown as 1,234,567.
                sb.Append("　・イベント総件数 ： ").Append(string.Format("{0:#,0}", lastLog.count_success + lastLog.count_failure)).Append("件").AppendLine();
                sb.Append("　・成功イベント ： ").Append(string.Format("{0:#,0}", lastLog.count_success)).Append("件").AppendLine();
                sb.Append("　・失敗イベント ： ").Append(string.Format("{0:#,0}", lastLog.count_failure)).Append("件").AppendLine();
                sb.AppendLine("　" + now.ToString("yyyy/MM/dd"));
                sb.Append("　・イベント総件数 ： ").Append(string.Format("{0:#,0}", currentLog.count_success + currentLog.count_failure)).Append("件").AppendLine();
                sb.Append("　・成功イベント ： ").Append(string.Format("{0:#,0}", currentLog.count_success)).Append("件").AppendLine();
                sb.Append("　・失敗イベント ： ").Append(string.Format("{0:#,0}", currentLog.count_failure)).Append("件").AppendLine();
                sb.AppendLine();

                //ストレージ空き容量情報の取得
                sb.AppendLine("▼利用ディスク情報");
                long freeSpace = 0, totalSpace = 0;
                try
                {
                    // A drive access failure (InvalidOperationException) becomes a line in the
                    // report instead of aborting it.
                    PhysicalFileUtil.getDriveSpace(setting.DB.DB_Data_Dir, ref freeSpace, ref totalSpace);
                    sb.Append("　・DBデータ保存先 ： 残り").Append(Utility.ConvertUniSizetFromFileSize(freeSpace))
                        .Append("／").Append(Utility.ConvertUniSizetFromFileSize(totalSpace)).AppendLine();
                }
                catch (InvalidOperationException)
                {
                    sb.Append("　・DBデータ保存先 ： アクセス失敗").AppendLine();
                }
                // The archive drive is listed only when archive maintenance is enabled.
                if (setting.Basic.Arc_Maintenance_Exec)
                {
                    long archiveFreeSpace = 0, archiveTotalSpace = 0;
                    try
                    {
                        PhysicalFileUtil.getDriveSpace(setting.Basic.Arc_Dir, ref archiveFreeSpace, ref archiveTotalSpace);
                        sb.Append("　・アーカイブデータ保存先 ： 残り").Append(Utility.ConvertUniSizetFromFileSize(archiveFreeSpace))
                            .Append("／").Append(Utility.ConvertUniSizetFromFileSize(archiveTotalSpace)).AppendLine();
                    }
                    catch (InvalidOperationException)
                    {
                        sb.Append("　・アーカイブデータ保存先 ： アクセス失敗").AppendLine();
                    }
                }
                sb.AppendLine();

                //障害票の取得

                sb.AppendLine("▼現在発生している問題");
                // "No problems" is written only when the warning list is empty and at least one
                // event was counted over both days. With no warnings and 0 events, only the
                // zero-events warning and the closing line are written.
                if (warnList.Count == 0 && totalEventCount != 0)
                {
                    sb.AppendLine("　現在発生している問題はありません。");
                }
                else
                {
                    WarnObstacleMessage wom = WarnObstacleMessage.getDefault();
                    foreach (WarnObstacleBean warn in warnList)
                    {
                        sb.Append("　").AppendLine(wom.getRecordMessage(warn));
                    }
                    //１件も登録されていない場合警告を出す
                    if (totalEventCount == 0)
                    {
                        sb.Append("　【警告】").Append(MessageUtil.toDateTimeStr(now)).Append(" ").AppendLine("登録されたイベントログが0件でした。正しく動作していない可能性があります。");
                    }
                    sb.AppendLine();
                    sb.AppendLine("　現在発生している問題は、VVAULT AUDIT Viewerの警告障害レポートでもご確認いただけます。");
                }

                md.Body = sb.ToString();

                // Settings are read again just before sending. The mail server and recipients are
                // attached only when ReportMail.sendMail is on, while MessageUtil.sendMail is
                // called in both cases.
                setting = Common.SettingManager.getInstance().getSetting<AgentSetting>();
                if (setting.ReportMail.sendMail)
                    md.setMailSetting(setting.Mail, setting.ReportMail.to);
                MessageUtil.sendMail(md);
                logger.Debug("デイリーレポート完了");
            }
            catch (FailDBControleException ex)
            {
                try
                {
                    // On a DB failure the body is replaced by a single DB-error record at the
                    // level configured for this job, and it is sent the same way as the full
                    // report.
                    AgentSetting setting = Common.SettingManager.getInstance().getSetting<AgentSetting>();
                    WarnObstacleMessage wom = WarnObstacleMessage.getDefault();
                    WarnObstacleBean error = new WarnObstacleBean()
                    {
                        job_type = (int)WarnObstacleJobType.DairyReport,
                        ret_code = WarnObstacleMessage.RET_CODE_DB_ERROR,
                        code_ext = "",
                        level = (int)wom.getLevel((int)WarnObstacleJobType.DairyReport, WarnObstacleMessage.RET_CODE_DB_ERROR),
                        message = "",
                        occurr_date = DateTime.Now
                    };

                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("▼現在発生している問題");
                    sb.Append("　").AppendLine(wom.getRecordMessage(error));
                    md.Body = sb.ToString();

                    if (setting.ReportMail.sendMail)
                        md.setMailSetting(setting.Mail, setting.ReportMail.to);
                    MessageUtil.sendMail(md);
                    logger.Error("DB格納ドライブに接続できなかったため、最低限の情報を記載したデイリーレポートを送信しました。", ex);
                }
                catch (Exception)
                {
                    // A failure while sending the reduced report is only logged.
                    logger.Error("予期しないエラー（DBエラー時処理）", ex);
                }
            }
            catch (Exception ex)
            {
                // Any other error is only logged, and no report is sent.
                logger.Error("予期しないエラー", ex);
            }
        }
    }
}
