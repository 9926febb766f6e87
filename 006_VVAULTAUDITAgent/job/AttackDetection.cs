/*
 * Checks event tables on a timer for account and address pairs that exceed configured read, write
 * and delete counts, stores each hit as an attack record, sends notices, and then advances each
 * stored attack through a firewall blocking state machine. In exec, three detectShare calls pass
 * one list between them and narrow it step by step. The surviving entries are saved with a single
 * run timestamp, and old occurrences are removed. ExecuteAttackBlock then runs every stored
 * occurrence through BlockStatusContext, which writes the detail row and the occurrence row in one
 * transaction. The settings and the license are read again at each step instead of being kept
 * between calls.
 */
using Common;
using Common.crypto;
using Common.eventlog;
using Bravolia.Audit;
using Bravolia.Audit.DB;
using Bravolia.Audit.Firewall;
using Bravolia.Audit.Message;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace AgentService.job

{
    /// <summary>
    /// Timer job with a single lazily created instance that is reached through getInstance; the
    /// base TimerBase schedules calls to exec.
    /// </summary>
    public class AttackDetection : TimerBase
    {
        private static ILogger logger = LogManager.GetLogger();
        private static AttackDetection instance = null;

        /// <summary>
        /// Stop cancels this source when it is set; a failure to cancel is only logged, so stopping
        /// still completes.
        /// </summary>
        private CancellationTokenSource Cancel = null;

        private AttackDetection() { }

        public static AttackDetection getInstance()
        {
            if (instance == null)
                instance = new AttackDetection();
            return instance;
        }

        public override void Stop()
        {
            // The base timer is stopped before cancellation is signalled.
            base.Stop();
            if (Cancel != null)
            {
                try
                {
                    Cancel.Cancel();
                }
                catch (Exception e)
                {
                    logger.Warn("ジョブ停止時エラー", e);
                }
            }
        }

        /// <summary>
        /// ジョブを開始する。
        /// </summary>
        public void Start()
        {
            AgentSetting setting = SettingManager.getInstance().getSetting<AgentSetting>();
            // The first run is delayed by one full interval and repeats at that interval. For
            // example, a job_interval of 5 gives a first exec five minutes after Start and then
            // one every five minutes. The TimeSpan arguments are days, hours, minutes and seconds.
            DateTime start = DateTime.Now.AddMinutes(setting.AttackDetectionSettingBean.job_interval);
            TimeSpan span = new TimeSpan(0, 0, setting.AttackDetectionSettingBean.job_interval, 0);
            logger.Info("AttackDetection Start:" + start.ToString("o"));
            base.Start(start, span);
        }

        /// <summary>
        /// サービス起動時に指定間隔で呼ばれる処理定義。
        /// </summary>
        protected override void exec(object state)
        {
            logger.Debug("攻撃検知開始");

            // 必要な情報を取得する
            LicenseInfoBean licensebean = job.periodic.LicenseChecker.getInstance().Current;    // ライセンス
            AgentSetting as_setting = SettingManager.getInstance().getSetting<AgentSetting>();  // エージェント設定
            AttackDetectionSettingBean adset = as_setting.AttackDetectionSettingBean;           // 攻撃検知設定

            // 攻撃検知処理の開始時刻
            DateTime now = DateTime.Now;

            // Both the setting flag and the license flag must be true. When detection is off, exec
            // still saves an empty list, removes old occurrences and enters the block phase.
            bool isAttackDetectionAvailable = adset.effective && licensebean.access_monitoring;
            List<AttackDetectionDetailsBean> atklist = null;

            if (!isAttackDetectionAvailable)
            {
                logger.DebugFormat("攻撃検知を行いません。[{0},{1}]", adset.effective, licensebean.access_monitoring);
            }

            checkInterrupt();
            if (isAttackDetectionAvailable)
            {
                // The three calls are chained through atklist. The first call, given a null list,
                // builds an entry for every pair over the read threshold. Each later call keeps
                // only entries that are already listed and also over its own threshold, so the
                // result is the intersection. For example, a pair over the read and write
                // thresholds but not the delete threshold is dropped by the third call. If a call
                // rejects its arguments, the list is left unchanged, so that criterion is skipped.
                detectShare(now.AddMinutes(-adset.read_minute), now,
                                    (DayOfWeek)as_setting.Install_DOW,
                                    FilesystemAccessList.共有フォルダ読取り, adset.read_count,
                                    ref atklist);
                checkInterrupt();
                detectShare(now.AddMinutes(-adset.write_minute), now,
                                    (DayOfWeek)as_setting.Install_DOW,
                                    FilesystemAccessList.共有フォルダ書込み, adset.write_count,
                                    ref atklist);
                checkInterrupt();
                detectShare(now.AddMinutes(-adset.delete_minute), now,
                                    (DayOfWeek)as_setting.Install_DOW,
                                    FilesystemAccessList.ファイル削除, adset.delete_count,
                                    ref atklist);
            }
            // atklist is still null when detection is off, or when every call returned early
            // before setting the list.
            if (atklist == null)
            {
                atklist = new List<AttackDetectionDetailsBean>();
            }

            // 攻撃検知の集計範囲の始端は最も古いもの
            DateTime detectRangeFrom = now.AddMinutes(-adset.read_minute);
            // The range start is the earliest of the three window starts. For example, read 10,
            // write 30 and delete 5 minutes give now minus 30 minutes. Every detail row stores
            // this value as detect_range_from.
            if (detectRangeFrom > now.AddMinutes(-adset.write_minute))
                detectRangeFrom = now.AddMinutes(-adset.write_minute);
            if (detectRangeFrom > now.AddMinutes(-adset.delete_minute))
                detectRangeFrom = now.AddMinutes(-adset.delete_minute);

            if (atklist.Count == 0)
            {
                if (isAttackDetectionAvailable)
                    logger.Debug("攻撃は検知されませんでした。");
            }
            else
            {
                logger.InfoFormat("{0}個の攻撃を検知しました。", atklist.Count);
            }

            // One timestamp is used as detect_date_from, as detect_date, as the cut-off for old
            // occurrences and as the detection time in ExecuteAttackBlock. NotBlock compares
            // detect_date_from with it to recognise occurrences created in this run.
            DateTime attackNow = DateTime.Now;
            // 攻撃一覧を保存
            using (AuditDBManager db = new AuditDBManager())
            {
                foreach(AttackDetectionDetailsBean item in atklist)
                {
                    checkInterrupt();

                    try
                    {
                        item.AttackDetection.detect_id = Guid.NewGuid().ToString();
                        item.AttackDetection.detect_date_from = attackNow;
                        // An address already registered as not to be blocked starts in ブロック対象外
                        // instead of the default status.
                        if (db.existsAttackDetectionNotBlock(item.AttackDetection.IpAddress))
                        {
                            item.AttackDetection.block_status = AttackDetectionBlockStatus.ブロック対象外;
                            item.block_status = item.AttackDetection.block_status;
                        }
                        db.addRecord(item.AttackDetection);
                    }
                    catch (FailDBControleException e)
                    {
                        // On a unique violation, the stored occurrence for the same account_id and
                        // address replaces the new one, so the detail row below is linked to the
                        // existing detect_id and block_status. Any other database error leaves
                        // exec.
                        if (!e.ErrorCode.Equals(FailDBControleException.UNIQUE_VIOLATION))
                            throw;
                        item.AttackDetection = db.getAttackDetectionOccur(item.AttackDetection.account_id, item.AttackDetection.address);
                    }

                    // The detail row copies detect_id and block_status from the occurrence,
                    // whether it is new or existing, so the two rows agree.
                    item.detect_id = item.AttackDetection.detect_id;
                    item.detect_date = attackNow;
                    item.detect_range_from = detectRangeFrom;
                    item.detect_range_to = now;
                    item.block_status = item.AttackDetection.block_status;
                    db.addRecord(item);
                }
                checkInterrupt();

                // Occurrences the database treats as old relative to this run's timestamp are
                // deleted; the count is logged as released attacks.
                int cnt = db.deleteAttackDetectionOccurOld(attackNow);
                if (cnt > 0)
                    logger.InfoFormat("攻撃検知が{0}個解除されました。", cnt);

                if (isAttackDetectionAvailable)
                {
                    // Occurrences selected by the continuous_num setting are mailed under event id
                    // 550. Those marked ブロック対象外 are removed first, and no mail is sent when none
                    // remain.
                    List<AttackDetectionBean> beans = db.getAttackDetectionOccurCount(adset.continuous_num);
                    // ブロック対象外の攻撃はメールしない。
                    beans.RemoveAll(x => x.block_status == AttackDetectionBlockStatus.ブロック対象外);
                    if (beans.Count > 0)
                    {
                        SendMail(550, EventLogEntryType.Warning, MessageUtil.createSubject("VVAULT AUDIT 攻撃検知メール", null), CreateDetectMailBody(attackNow, beans));
                    }
                }
            }

            logger.Debug("攻撃検知終了");
            // The block phase runs after the database connection above has been disposed, and it
            // runs even when detection is off; ExecuteAttackBlock makes its own license and
            // setting checks.
            ExecuteAttackBlock(attackNow);
        }

        /// <summary>
        /// Finds pairs whose aclist accesses in [start, end] reach limit_count and returns them
        /// through list. A null list means first use, so a new entry is made for each row. A
        /// non-null list is narrowed to the pairs found again. If no event table covers the range,
        /// list is set to an empty list. Invalid arguments leave list unchanged.
        /// </summary>
        private void detectShare(DateTime start, DateTime end, DayOfWeek dow, FilesystemAccessList aclist, int limit_count, ref List<AttackDetectionDetailsBean> list)
        {
            if (start >= end ||
                limit_count == 0)
            {
                logger.ErrorFormat("実行不可な条件が指定されています。　{0}, {1}, {2}", start.ToString("o"), end.ToString("o"), limit_count);
                return;
            }

            // 初回の集計ではnullのリストがくる。
            bool init_list = list == null;
            // Once an earlier criterion has found nothing, the intersection is already empty, so
            // the query is skipped.
            if (!init_list && list.Count == 0)
            {
                logger.DebugFormat("And条件の抽出元リストが空なので集計を行いません。");
                return;
            }

            List<AttackDetectionDetailsBean> beans = new List<AttackDetectionDetailsBean>();
            using (AuditDBManager db = new AuditDBManager())
            {
                // テーブル存在チェック
                EventLogTableBean table_s = null;
                EventLogTableBean table_e = null;

                // Each event table is keyed by a number built from a date and the install weekday.
                // When both ends map to the same number, only that table must exist.
                int table_num_s = QueryEventLogTable.createTableNumber(start, dow);
                int table_num_e = QueryEventLogTable.createTableNumber(end, dow);
                if (table_num_s == table_num_e)
                {
                    try
                    {
                        // A missing table appears as InvalidOperationException.
                        table_s = db.getEventTable(typeof(ShareContentAccess).ToString(), table_num_s);
                    }
                    catch (InvalidOperationException)
                    {
                        logger.Info("指定範囲内に有効なテーブルが存在しない：" + table_num_s);
                        // An empty list, rather than null, makes every later call return at the
                        // empty check, so this run reports no attacks.
                        list = new List<AttackDetectionDetailsBean>();
                        return;
                    }
                }
                else
                {
                    try
                    {
                        table_s = db.getEventTable(typeof(ShareContentAccess).ToString(), table_num_s);
                    }
                    catch (InvalidOperationException)
                    {
                        // The table number is parsed in yyyyMMdd form. When the start table is
                        // missing, the window is reduced so that it begins on the end table's
                        // date.
                        start = DateTime.ParseExact(table_num_e.ToString(), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                        logger.Warn("テーブルが無いので始端を変更：" + start.ToString("o"));
                    }
                    try
                    {
                        table_e = db.getEventTable(typeof(ShareContentAccess).ToString(), table_num_e);
                    }
                    catch (InvalidOperationException)
                    {
                        if (table_s != null)
                        {
                            // When the end table is missing but the start table exists, the window
                            // is cut off at the start table's end_date.
                            end = table_s.end_date;
                            logger.Warn("テーブルが無いので終端を変更：" + end.ToString("o"));
                        }
                    }
                    // Both tables are missing, so the result is the same empty list as the
                    // single-table case.
                    if (table_s == null &&
                        table_e == null)
                    {
                        logger.Info("指定範囲内に有効なテーブルが存在しない：" + table_num_s + " & " + table_num_e);
                        list = new List<AttackDetectionDetailsBean>();
                        return;
                    }
                }

                var details = db.detectAttack(start, end, dow, aclist, limit_count);
                int count = 0;
                while (details.MoveNext())
                {
                    checkInterrupt();

                    count++;
                    if (init_list)
                    {
                        // First criterion: each row becomes a new detail whose occurrence holds
                        // the account and the address, and setNum records the count for this
                        // access kind.
                        AttackDetectionDetailsBean d =  new AttackDetectionDetailsBean();
                        d.AttackDetection = new AttackDetectionBean { account_id = details.Current.AccountID
                                                                    , address = details.Current.IpAddress };
                        d.setNum(aclist, (int)details.Current.LimitCount);

                        beans.Add(d);
                    }
                    else
                    {
                        // An entry matches on both account_id and address. A matched entry is
                        // moved from the old list into beans, so entries not found again are
                        // dropped and one entry cannot match twice. Rows with no match are
                        // ignored.
                        int idx = list.FindIndex(addb =>{
                                                            return addb.AttackDetection.account_id.Equals(details.Current.AccountID)
                                                                    && addb.AttackDetection.address.Equals(details.Current.IpAddress);
                                                        });
                        if (idx >= 0)
                        {
                            list[idx].setNum(aclist, (int)details.Current.LimitCount);
                            beans.Add(list[idx]);
                            list.RemoveAt(idx);
                        }
                    }
                }

                // count includes every row returned by the query, including rows that did not
                // match during narrowing.
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("{0}分間に{1}を{2}回以上行っていたのが{3}件ありました。",
                                       (end - start).TotalMinutes, aclist, limit_count, count);
            }

            // The caller's list is replaced by the entries found in this call.
            list = beans;
        }

        /// <summary>
        /// 攻撃検知メール本文
        /// </summary>
        /// <param name="detected"></param>
        /// <param name="items"></param>
        /// <returns></returns>
        private string CreateDetectMailBody(DateTime detected, IEnumerable<AttackDetectionBean> items)
        {
            // Lists each occurrence as its account_id and address under the detection time.
            var msg = new StringBuilder();
            msg.AppendLine("ファイルサーバーへの攻撃を検知しました。");
            msg.AppendLine("下記のユーザーを確認して対処してください。");
            msg.AppendLine();
            msg.AppendLine("▼検知日時");
            msg.Append("　").Append(MessageUtil.toDateTimeStr(detected)).AppendLine();
            msg.AppendLine();
            msg.AppendLine("▼ユーザ情報");
            foreach (var item in items)
            {
                msg.AppendFormat("{0}　：　{1}", item.account_id, item.address).AppendLine();
            }
            msg.AppendLine();
            msg.AppendLine();
            msg.AppendLine("詳細についてはVVAULT AUDIT Viewerの攻撃検知をご確認ください。");
            return msg.ToString();
        }

        /// <summary>
        /// 攻撃ブロック通知メール本文
        /// </summary>
        /// <param name="detected"></param>
        /// <param name="items"></param>
        /// <returns></returns>
        private string CreateBlockMailBody(DateTime detected, IEnumerable<AttackDetectionBean> items)
        {
            // The same layout as the detection mail, with each line prefixed by the display name
            // of its block_status.
            var msg = new StringBuilder();
            msg.AppendLine("攻撃検知により、下記ユーザーからのアクセスをブロックしました。");
            msg.AppendLine();
            msg.AppendLine("▼検知日時");
            msg.Append("　").Append(MessageUtil.toDateTimeStr(detected)).AppendLine();
            msg.AppendLine();
            msg.AppendLine("▼ユーザ情報");
            foreach (var item in items)
            {
                msg.AppendFormat("【{0}】{1}　：　{2}", item.block_status.DisplayName(), item.account_id, item.address).AppendLine();
            }

            msg.AppendLine();
            msg.AppendLine();
            msg.AppendLine("ブロックの解除、および攻撃の詳細についてはVVAULT AUDIT Viewerの攻撃検知を確認してください。");
            return msg.ToString();
        }

        /// <summary>
        /// 攻撃ブロック失敗通知メール本文
        /// </summary>
        /// <param name="detected"></param>
        /// <param name="items"></param>
        /// <returns></returns>
        private string CreateBlockFailureMailBody(DateTime detected, IEnumerable<AttackDetectionBean> items)
        {
            // Used for occurrences that reached ブロック失敗, meaning the blocked pair was detected
            // again.
            var msg = new StringBuilder();
            msg.AppendLine("ブロックしたユーザーから、さらなる攻撃を検知しました。");
            msg.AppendLine("アクセスのブロックに失敗しています。");
            msg.AppendLine();
            msg.AppendLine("▼検知日時");
            msg.Append("　").Append(MessageUtil.toDateTimeStr(detected)).AppendLine();
            msg.AppendLine();
            msg.AppendLine("▼ユーザ情報");
            foreach (var item in items)
            {
                msg.AppendFormat("【{0}】{1}　：　{2}", item.block_status.DisplayName(), item.account_id, item.address).AppendLine();
            }
            msg.AppendLine();
            msg.AppendLine();
            msg.AppendLine("詳細についてはVVAULT AUDIT Viewerの攻撃検知をご確認ください。");
            return msg.ToString();
        }

        /// <summary>
        /// 通知メール送信
        /// </summary>
        /// <param name="eventId"></param>
        /// <param name="eventType"></param>
        /// <param name="subject"></param>
        /// <param name="body"></param>
        private void SendMail(int eventId, EventLogEntryType eventType, string subject, string body)
        {
            // An empty subject or body cancels the notice with no log entry.
            if (String.IsNullOrWhiteSpace(subject))
                return;
            if (String.IsNullOrWhiteSpace(body))
                return;
            LicenseInfoBean licensebean = job.periodic.LicenseChecker.getInstance().Current;    // ライセンス
            AgentSetting as_setting = SettingManager.getInstance().getSetting<AgentSetting>();
            AttackDetectionSettingBean adset = as_setting.AttackDetectionSettingBean;

            // ライセンス失効中は通知しない
            try
            {
                // checkLapse signals a lapsed license by throwing. Any exception it throws
                // suppresses this notice.
                licensebean.checkLapse(as_setting, SettingManager.getInstance().getSetting<MASetting>().getAllInfCacheData());
            }
            catch (Exception)
            {
                logger.WarnFormat("ライセンス失効中につき、{0}の通知を行いません", subject);
                return;
            }
            MessageData md = new MessageData();
            StringBuilder to = new StringBuilder();
            // The event id and type are set only when event-log transfer is enabled.
            if (adset.trans_kind_event)
            {
                md.EventID = eventId;
                md.EventType = eventType;
            }

            // Each recipient part is trimmed of spaces and semicolons and then ends with one ';',
            // and the joined string is trimmed again. For example, "A;" and " B " become "A;B".
            if (adset.trans_kind_administrator)
            {
                // 後でトリミング掛けるから攻撃検出の宛先追加の末尾；は無くても大丈夫
                to.Append(as_setting.ReportMail.to.Trim().Trim(';')).Append(";");
            }
            if (adset.trans_kind_specified_mail && !String.IsNullOrWhiteSpace(adset.mail_addrs))
            {
                to.Append(adset.mail_addrs.Trim().Trim(';')).Append(";");
            }
            string mail_to = to.ToString().Trim(';');
            if (!String.IsNullOrWhiteSpace(mail_to))
            {
                // Mail settings are attached only when at least one recipient exists, but sendMail
                // is still called with the event data alone.
                md.setMailSetting(as_setting.Mail, mail_to);
            }
            md.Subject = subject;
            md.Body = body;
            try
            {
                // A failed send is only logged, so it does not stop the caller.
                MessageUtil.sendMail(md);
            }
            catch (Exception e)
            {
                logger.Warn("メール送信に失敗しました。", e);
            }

        }

        /// <summary>
        /// 攻撃のブロック／ブロック通知／ブロック解除を行う
        /// </summary>
        private void ExecuteAttackBlock(DateTime detected)
        {
            // Blocking needs the license monitoring flag, detection enabled and auto_blocking. If
            // any of them is off, the method returns before opening the database.
            LicenseInfoBean licensebean = job.periodic.LicenseChecker.getInstance().Current;    // ライセンス
            AgentSetting as_setting = SettingManager.getInstance().getSetting<AgentSetting>();  // エージェント設定
            AttackDetectionSettingBean adset = SettingManager.getInstance().getSetting<AgentSetting>().AttackDetectionSettingBean;           // 攻撃検知設定

            // ライセンス監視無効
            if (!licensebean.access_monitoring)
            {
                return;
            }
            // 攻撃検知が無効
            if (!adset.effective)
            {
                return;
            }
            // 攻撃ブロックが無効
            if (!adset.auto_blocking)
            {
                logger.Debug("攻撃検知自動ブロックは無効に設定されています。");
                return;
            }

            logger.Debug("攻撃ブロック開始");
            // One context is shared by all occurrences. Its Source is replaced before each
            // ChangeStatus, and Detected marks the detail row that UpdateStatus updates.
            var context = new BlockStatusContext() { Detected = detected, Firewall = new AttackDetectionFirewall() };
            using (var db = new AuditDBManager())
            {
                // ブロック状態を変更する
                var changeList = db.getAttackDetectionOccurAll().Select(x =>
                {
                    context.Source = x;
                    return new { Changed = context.ChangeStatus(detected), Source = x };
                }).Where(x => x.Changed).Select(x => x.Source).ToArray();
                // Successful blocks and blocking errors go out together in mail 551, and failed
                // blocks go out separately in mail 552.
                var blocked = changeList.Where(x => x.block_status == AttackDetectionBlockStatus.ブロックする || x.block_status == AttackDetectionBlockStatus.ブロック異常).ToArray(); // ブロック成功・異常となった攻撃
                if (blocked.Length != 0)
                {
                    logger.InfoFormat("攻撃ブロック 成功{0}件 異常{1}件", blocked.Count(x => x.block_status == AttackDetectionBlockStatus.ブロックする), blocked.Count(x => x.block_status == AttackDetectionBlockStatus.ブロック異常));

                    // ブロック成功通知のメール送信を行う
                    SendMail(551, EventLogEntryType.Warning
                            , MessageUtil.createSubject("VVAULT AUDIT 攻撃ブロックメール", null)
                            , CreateBlockMailBody(detected, blocked));
                }
                var failureList = changeList.Where(x => x.block_status == AttackDetectionBlockStatus.ブロック失敗).ToArray(); // ブロック失敗した攻撃
                if (failureList.Length != 0)
                {
                    logger.InfoFormat("攻撃ブロック 失敗{0}件", failureList.Length);

                    // ブロック失敗通知のメール送信を行う
                    SendMail(552, EventLogEntryType.Warning
                            , MessageUtil.createSubject("VVAULT AUDIT 攻撃ブロック失敗メール", null)
                            , CreateBlockFailureMailBody(detected, failureList));
                }
            }

            logger.Debug("攻撃ブロック終了");
        }

        /// <summary>
        /// ブロック状態管理クラス
        /// </summary>
        private class BlockStatusContext
        {
            protected static readonly ILogger Logger = LogManager.GetLogger();

            public AttackDetectionFirewall Firewall { get; set; }

            public AttackDetectionBean Source { get; set; }

            public DateTime Detected { get; set; }

            /// <summary>
            /// The status is saved before the handler for the current status is run. Any exception
            /// from a handler sets ブロック異常 and keeps the existing block_date. The return value
            /// reports whether Source.block_status differs from the saved value.
            /// </summary>
            public bool ChangeStatus(DateTime detected)
            {
                var status = Source.block_status;
                try
                {
                    switch (Source.block_status)
                    {
                        case AttackDetectionBlockStatus.ブロック待ち:
                            new Wait().Change(this, detected);
                            break;

                        case AttackDetectionBlockStatus.ブロック対象外:
                            new NotBlock().Change(this, detected);
                            break;

                        case AttackDetectionBlockStatus.ブロックする:
                            new Block().Change(this, detected);
                            break;

                        case AttackDetectionBlockStatus.ブロック失敗:
                        case AttackDetectionBlockStatus.ブロック異常:
                        default:
                            new NotChange().Change(this, detected);
                            break;
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn("攻撃検知自動ブロック異常", e);
                    UpdateStatus(AttackDetectionBlockStatus.ブロック異常, Source.block_date);
                }

                return status != Source.block_status;
            }

            /// <summary>
            /// The detail row, located by detect_id and Detected, and the occurrence row are
            /// updated in one transaction. block_date defaults to null.
            /// </summary>
            protected void UpdateStatus(AttackDetectionBlockStatus block_status, DateTime? block_date = null)
            {
                using (var db = new AuditDBManager())
                {
                    db.beginTransaction();
                    db.updateAttackDetectionDetailBlockState(Source.detect_id, Detected, block_status);
                    db.updateAttackDetectonOccurBlockStatus(Source, block_status, block_date);
                    db.commitTransaction();
                }
            }

            interface IBlockStatus
            {
                void Change(BlockStatusContext context, DateTime detected);
            }

            /// <summary>
            /// In ブロックする, an occurrence whose block date has passed is marked ブロック失敗 with its
            /// block_date kept; otherwise nothing changes.
            /// </summary>
            class Block : IBlockStatus
            {
                public void Change(BlockStatusContext context, DateTime detected)
                {
                    DayOfWeek dow = (DayOfWeek)SettingManager.getInstance().getSetting<AgentSetting>().Install_DOW;

                    using (var db = new AuditDBManager())
                    {
                        // ブロック日時を超過している
                        if (db.existAttackDetectionExceedBlockDate(context.Source, dow))
                        {
                            // ブロック失敗と判定
                            context.UpdateStatus(AttackDetectionBlockStatus.ブロック失敗, context.Source.block_date);
                            return;
                        }
                    }
                }
            }

            /// <summary>
            /// In ブロック対象外, a firewall entry for the source moves the occurrence to ブロックする. An
            /// occurrence created in this run stays as it is. If the address is no longer
            /// registered as not to be blocked, the occurrence moves to ブロック待ち and is passed
            /// straight back into ChangeStatus, so the Wait rules apply in the same run.
            /// </summary>
            class NotBlock : IBlockStatus
            {
                public void Change(BlockStatusContext context, DateTime detected)
                {
                    using (var db = new AuditDBManager())
                    {
                        // ファイアウォールにAttackDetectionBeanのアカウントとIPアドレスが登録されている
                        if (context.Firewall.Exists(context.Source))
                        {
                            // ブロック済みと判定
                            context.UpdateStatus(AttackDetectionBlockStatus.ブロックする, DateTime.Now);
                            return;
                        }

                        // 最終の検知の検知日時と一致する
                        if (context.Source.detect_date_from.Equals(detected))
                        {
                            // 状態変更しない
                            new NotChange().Change(context, detected);
                            return;
                        }

                        // ブロック対象外が登録されていない
                        if (!db.existsAttackDetectionNotBlock(context.Source.IpAddress))
                        {
                            context.UpdateStatus(AttackDetectionBlockStatus.ブロック待ち);
                            context.ChangeStatus(detected);
                            return;
                        }
                    }
                }
            }

            /// <summary>
            /// In ブロック待ち, an existing firewall entry gives ブロックする, and an address registered as not
            /// to be blocked gives ブロック対象外. Once cont_num reaches continuous_num, a rule is added;
            /// if CanAdd refuses, the occurrence stays waiting for a later run. Remove runs before
            /// Add so that any existing entry for the source is replaced.
            /// </summary>
            class Wait : IBlockStatus
            {
                public void Change(BlockStatusContext context, DateTime detected)
                {
                    using (var db = new AuditDBManager())
                    {
                        // ファイアウォールにAttackDetectionBeanのアカウントとIPアドレスが登録されている
                        if (context.Firewall.Exists(context.Source))
                        {
                            // ブロック済みと判定
                            context.UpdateStatus(AttackDetectionBlockStatus.ブロックする, DateTime.Now);
                            return;
                        }

                        // ブロック対象外が登録されている
                        if (db.existsAttackDetectionNotBlock(context.Source.IpAddress))
                        {
                            context.UpdateStatus(AttackDetectionBlockStatus.ブロック対象外);
                            return;
                        }

                        // 連続検知回数が設定値以上
                        if (context.Source.cont_num >= SettingManager.getInstance().getSetting<AgentSetting>().AttackDetectionSettingBean.continuous_num)
                        {
                            if (!context.Firewall.CanAdd(context.Source))
                            {
                                return;
                            }
                            context.Firewall.Remove(context.Source);
                            context.Firewall.Add(context.Source);

                            // ブロック成功と判定
                            context.UpdateStatus(AttackDetectionBlockStatus.ブロックする, DateTime.Now);
                            return;
                        }
                    }
                }
            }

            /// <summary>
            /// Handles ブロック失敗, ブロック異常 and any unlisted status, none of which this job moves to
            /// another status.
            /// </summary>
            class NotChange : IBlockStatus
            {
                public void Change(BlockStatusContext context, DateTime detected)
                {
                    // 状態変更しない
                }
            }
        }
    }
}
