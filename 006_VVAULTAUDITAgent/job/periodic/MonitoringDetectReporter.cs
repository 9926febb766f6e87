/*
 * Collects access-monitoring detection counts per rule and, on a one-minute timer, turns them into
 * notification messages and a daily summary report. Detection code calls addDetectCount to add to
 * _counts under _lock. exec checks the license and the access-monitoring feature, then calls
 * notify when the configured interval has passed and report after the daily send time. notify
 * groups rules that have nonzero counts by destination, writes an event log entry for the empty
 * destination and mails the others, then clears _counts. report reads the last 24 hours of counts
 * from the database instead of _counts and records LastReportDate so that it sends once per day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Common;
using Common.Mail;
using Bravolia.Audit;
using Bravolia.Audit.DB;
using Bravolia.Audit.Message;
using System.Diagnostics;

namespace AgentService.job.periodic
{
    /// <summary>
    /// アクセス監視通知・サマリ更新のディレクタクラスです
    /// </summary>
    class MonitoringDetectReporter : TimerBase
    {
        /// <summary>
        /// 初期化済みのインスタンスを返します
        /// </summary>
        /// <returns></returns>
        public static MonitoringDetectReporter getInstance()
        {
            // mdr is set by a static field initializer, so this does not return null.
            return mdr;
        }

        /// <summary>
        /// ロガー
        /// </summary>
        private static ILogger logger = LogManager.GetLogger();

        private MonitoringDetectReporter()
        { }

        /// <summary>
        /// 定期実行
        /// </summary>
        public void Start()
        {
            DateTime ft = DateTime.Now;
            // The first run is one minute after Start, then it repeats every minute.
            base.Start(ft.AddMinutes(1), new TimeSpan(0, 1, 0));
        }

        private static MonitoringDetectReporter mdr = new MonitoringDetectReporter();

        private object _lock = new object();
        /// <summary>
        /// Start of the period shown in the next notification; the first period is measured from
        /// construction time.
        /// </summary>
        private DateTime LastNotifyDate = DateTime.Now;
        /// <summary>
        /// Because this starts at construction time, no report is sent on the startup day if that
        /// day's send time has already passed.
        /// </summary>
        private DateTime LastReportDate = DateTime.Now;
        /// <summary>
        /// Detection totals keyed by rule_id since the last completed notify; notify reads them and
        /// clears them.
        /// </summary>
        private Dictionary<string, int> _counts = new Dictionary<string, int>();

        /// <summary>
        /// 数値を加算します
        /// </summary>
        /// <param name="rule_id"></param>
        /// <param name="count"></param>
        public void addDetectCount(string rule_id, int count)
        {
            lock (_lock)
            {
                try
                {
                    // The += operator throws KeyNotFoundException for a new rule, and the catch
                    // turns that into an insert. For example, adding 2 and then 3 for one rule
                    // leaves 5.
                    _counts[rule_id] += count;
                }
                catch (KeyNotFoundException)
                {
                    _counts.Add(rule_id, count);
                }
            }
        }

        protected override void exec(object state)
        {
            SettingManager settingManger = SettingManager.getInstance();
            AgentSetting asetting = settingManger.getSetting<AgentSetting>();
            MASetting all = settingManger.getSetting<MASetting>();

            // Any exception from the lapse check is treated as a lapsed license and ends this run.
            LicenseInfoBean licBean = LicenseChecker.getInstance().Current;
            try
            {
                //ライセンス失効チェック
                licBean.checkLapse(asetting, all.getAllInfCacheData());
            }
            catch (Exception e)
            {
                logger.Debug("ライセンス失効中につき処理を行いません", e);
                return;
            }

            
            // Without the access-monitoring license feature, neither notification nor report is
            // produced, and counts keep accumulating.
            if (!licBean.access_monitoring)
            {
                logger.Debug("アクセス監視機能の利用不可");
                return;
            }

            
            //通知メール
            DateTime current = DateTime.Now;
            // Compares elapsed minutes with the configured interval; with an interval of 10 and a
            // last notify at 9:00, the first run at or after 9:10 sends.
            if ((current - LastNotifyDate).TotalMinutes >= asetting.AccessMonitoringNotifing.NotifingMailSendingIntervalMinute)
            {
                try
                {
                    notify(asetting, current);
                    // This advances only when notify returns normally, so after an error the next
                    // attempt covers the period from the same start.
                    LastNotifyDate = current;
                }
                catch (Exception e)
                {
                    logger.Error("アクセス監視通知で予期しないエラー",e);
                }
            }
            
            //レポートメール
            if (asetting.AccessMonitoringNotifing.IsSendReportMail)
            {
                try
                {
                    DateTime today = DateTime.Now;
                    // s is today's send time; for example, hour 8 and minute 30 give 08:30 today.
                    // The report fires on the first run after that time, provided none has been
                    // recorded since then.
                    DateTime s = today.Date.AddHours(asetting.AccessMonitoringNotifing.ReportMailSendingHour).AddMinutes(asetting.AccessMonitoringNotifing.ReportMailSendingMinute);
                    if (today > s && s > LastReportDate)
                    {
                        report(asetting);
                    }
                }
                catch (Exception e)
                {
                    logger.Error("アクセス監視レポートで予期しないエラー",e);
                }
            }
        }
        
        /// <summary>
        /// 通知メール実行
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="current"></param>
        private void notify(AgentSetting setting, DateTime current)
        {
            lock (_lock)
            {
                // With nothing detected, no message is produced, and exec still advances
                // LastNotifyDate.
                if (_counts.Count == 0)
                {
                    logger.Debug("検知無し");
                    return;
                }

                List<AccessMonitoringRuleEditOnly> results = null;
                using (AuditDBManager db = new AuditDBManager())
                {
                    results = db.getEffectiveMonitoringRuleList();
                    // With no effective rules, the pending counts are dropped rather than kept for
                    // later.
                    if (results.Count == 0)
                    {
                        logger.Debug("有効なルールが存在しない");
                        _counts.Clear();
                        return;
                    }
                }

                // Administrator addresses come from the report mail recipient setting.
                string[] adder = SendMailUtil.splitAddress(setting.ReportMail.to);
                
                Dictionary<string, List<AccessMonitoringRuleEditOnly>> list = new Dictionary<string, List<AccessMonitoringRuleEditOnly>>();
                foreach (AccessMonitoringRuleEditOnly mr in results)
                {
                    // Rules without detections in this period are left out of every message.
                    if (!_counts.ContainsKey(mr.rule_id) || _counts[mr.rule_id] == 0)
                    {
                        continue;
                    }

                    List<string> dests = new List<string>();
                    if (mr.trans_kind_event)
                    {
                        // The empty-string destination is sent to the event log by the send loop
                        // below rather than mailed.
                        dests.Add("");
                    }
                    if (mr.trans_kind_administrator)
                    {
                        foreach (string a in adder)
                        {
                            // The Contains check lists an address once even if it appears both as
                            // an administrator and in the rule's own addresses.
                            if (!dests.Contains(a)) dests.Add(a);
                        }
                    }
                    if (mr.trans_kind_specified_mail)
                    {
                        string[] mails = SendMailUtil.splitAddress(mr.mail_addrs);
                        foreach (string a in mails)
                        {
                            if (!dests.Contains(a)) dests.Add(a);
                        }
                    }

                    // Builds a mapping from destination to rules, so each destination gets one
                    // message listing all of its matching rules.
                    foreach (string dest in dests)
                    {
                        List<AccessMonitoringRuleEditOnly> rlist = null;
                        try
                        {
                            rlist = list[dest];
                        }
                        catch (KeyNotFoundException)
                        {
                            rlist = new List<AccessMonitoringRuleEditOnly>();
                            list.Add(dest, rlist);
                        }

                        rlist.Add(mr);
                    }
                }

                StringBuilder ms = new StringBuilder();
                ms.AppendLine("下記のルールに該当するアクセスを検出しました。");
                ms.AppendLine();
                ms.AppendLine("▼対象期間");
                ms.Append("　" + MessageUtil.toDateTimeTermStr(LastNotifyDate, current)).AppendLine();
                ms.AppendLine();
                ms.AppendLine("▼ルール名");
                // The {0} placeholder is filled per destination with that destination's rule names
                // and counts.
                ms.Append("{0}");
                ms.AppendLine("詳細についてはVVAULT AUDIT Viewerの検知履歴でご確認ください。");

                string format = ms.ToString();
                string subject = MessageUtil.createSubject("VVAULT AUDIT アクセス監視通知メール");

                foreach (var kp in list)
                {
                    MessageData md = new MessageData();
                    md.Body= string.Format(format, getRuleListStr(kp.Value, _counts, false));
                    md.Subject = subject;
                    if (string.IsNullOrEmpty(kp.Key))
                    {
                        // Event log entries use this fixed event ID and the Information type.
                        md.EventID = 500;
                        md.EventType = EventLogEntryType.Information;
                        MessageUtil.writeEventLog(md);
                    }
                    else
                    {
                        md.setMailSetting(setting.Mail, kp.Key);
                        MessageUtil.sendMail(md);
                    }
                }
            }

            // Counts are cleared once every message has been handed off; if sending throws, this
            // line is skipped and the counts carry into the next attempt.
            _counts.Clear();
        }

        /// <summary>
        /// ルール名と該当件数の組をテキスト化します
        /// </summary>
        /// <param name="mrlist"></param>
        /// <param name="counts"></param>
        /// <param name="isWriteOpStat"></param>
        /// <returns></returns>
        private string getRuleListStr(List<AccessMonitoringRuleEditOnly> mrlist, Dictionary<string, int> counts, bool isWriteOpStat)
        {
            // Each rule produces its bracketed name, an optional settings line and a count line.
            // For example, a rule counted 3 times without settings gives the name, a blank line,
            // then a line for 3.
            StringBuilder sb = new StringBuilder();
            foreach (AccessMonitoringRuleEditOnly mr in mrlist)
            {
                sb.AppendFormat("　【{0}】", mr.rule_name).AppendLine();
                if (isWriteOpStat)
                {
                    string status = mr.operation_status ? "有効" : "無効";
                    if (mr.operation_status)
                    {
                        sb.AppendFormat("　　・設定・・・検出：有効、イベント通知：{1}、管理者に通知：{2}、指定したメールに通知：{3}", status, mr.trans_kind_event ? "有効" : "無効", mr.trans_kind_administrator ? "有効" : "無効", mr.trans_kind_specified_mail ? "有効" : "無効");
                    }
                    else
                    {
                        sb.AppendFormat("　　・設定・・・検出：無効", status);
                    }
                }
                sb.AppendLine();

                // Rules missing from counts show 0 rather than being skipped, so the report lists
                // every rule returned by the query.
                int val = counts.ContainsKey(mr.rule_id) ? counts[mr.rule_id] : 0;
                sb.AppendFormat("　　・{0}件", val).AppendLine();
                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// レポートメール実行
        /// </summary>
        /// <param name="setting"></param>
        private void report(AgentSetting setting)
        {
            MessageData md = new MessageData();
            md.Subject = MessageUtil.createSubject("VVAULT AUDIT アクセス監視レポートメール");
            md.setMailSetting(setting.Mail, setting.ReportMail.to);

            // The report's event ID and type are set together with the mail settings on the same
            // message.
            md.EventID = 2;
            md.EventType = EventLogEntryType.Information;

            DateTime current = DateTime.Now;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("▼対象期間");
            sb.AppendLine(" " + MessageUtil.toDateTimeTermStr(current.AddDays(-1), current));
            sb.AppendLine();
            sb.AppendLine("▼アクセス監視サマリー（直近24時間）");
            sb.AppendLine();
            using (AuditDBManager db = new AuditDBManager())
            {
                var mrlist = db.getMonitoringRuleList();
                // Counts come from the database for a one-day window, not from _counts, so a
                // report neither depends on nor clears the notification totals.
                var cnts = db.getMonitoringDetectCount(new TimeSpan(1, 0, 0, 0), (DayOfWeek)setting.Install_DOW);
                sb.Append(getRuleListStr(mrlist, cnts, true));
            }
            sb.AppendLine("最新の状況はVVAULT AUDIT Viewerのアクセス監視サマリーでご確認ください。");

            md.Body = sb.ToString();

            MessageUtil.sendMail(md);
            // Recorded only after sendMail returns, so a failed send is retried on the next
            // minute's run.
            LastReportDate = current;
        }
    }
}
