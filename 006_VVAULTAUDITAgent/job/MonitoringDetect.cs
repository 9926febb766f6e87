/*
 * Runs a background detection pass that matches every stored access-monitoring rule against the
 * share-access event-log tables and moves each rule's bookmark (a table number plus an event id)
 * forward. exec paces the thread around doDetect. doDetect first reads the rules and candidate
 * tables on one connection. Then, for each table and each rule, it opens its own transaction that
 * runs detection up to the table's current id and stores the new bookmark, and finally refreshes
 * the table's statistics and monitoring status. Errors are collected in a WarnObstacleManager and
 * mailed at the end of the pass, while a query cancelled through the shared CancelId by Stop or
 * Kill ends the pass quietly.
 */
using System;
using System.Collections.Generic;
using Common;
using Bravolia.Audit;
using Bravolia.Audit.DB;
using Bravolia.Audit.Wcf;

namespace AgentService.job
{
    /// <summary>検知ジョブの状態</summary>
    internal class MonitoringDetectParam
    {
        /// <summary>前回の検知で記録を追加した（待たずに次を検知する）</summary>
        public bool isRecordAdded = false;
    }

    /// <summary>
    /// <para>サーバの監査ツールから生成された不正アクセスルール定義と、監査対象システムの監査ツールによるイベントログ一覧を照合し、</para>
    /// <para>不正アクセスが行われていないかを監視するスレッド。</para>
    /// </summary>
    internal class MonitoringDetect : AbstBatchThread<MonitoringDetectParam>
    {
        private static Common.ILogger logger = Common.LogManager.GetLogger();
        /// <summary>
        /// Single shared instance, created lazily by getInstance because the constructor is
        /// private.
        /// </summary>
        private static MonitoringDetect instance = null;
        /// <summary>
        /// Tag given to each detection connection with setCancelId, so cancelDetectSQL can cancel
        /// the running detection query by this same string.
        /// </summary>
        private const string CancelId = "AgentService.job.MonitoringDetect";
        /// <summary>
        /// Codes recorded in the WarnObstacleManager: -1 for any unexpected exception, -2 for a DB
        /// failure other than a cancelled query.
        /// </summary>
        private const int CODE_UNEXPECTED_ERROR = -1;
        private const int CODE_DB_ERROR = -2;
        /// <summary>ユーザのインスタンスを変更できない様コンストラクタは隠す</summary>
        private MonitoringDetect()
        {
        }
        /// <summary>ログ監視スレッドインスタンスを取得します。</summary>
        /// <returns>ログ監視スレッドインスタンス</returns>
        /// <seealso cref="MonitoringDetect"/>
        public static MonitoringDetect getInstance()
        {
            if (instance == null) instance = new MonitoringDetect();
            return instance;
        }

        public override void Start(MonitoringDetectParam param)
        {
            // A null parameter becomes a fresh state with isRecordAdded false, so the first exec
            // waits before detecting.
            if (param == null) param = new MonitoringDetectParam();
            base.Start(param);
        }

        protected override bool exec(MonitoringDetectParam param)
        {
            // After a pass that ran detection, wait(30) is skipped because wait(60) below already
            // paused. An idle pass waits here before detecting again.
            if (!param.isRecordAdded)
            {
                wait(30);
            }
            // True when doDetect ran detection for at least one active rule, not necessarily when
            // rows were found, and it stays true even if a later rule failed.
            param.isRecordAdded = doDetect();
            if (param.isRecordAdded)
            {
                logger.Debug("検知60秒待機");
                wait(60);
                return true;
            }
            else
            {
                logger.Debug("検知完了");
                return false;
            }
        }
        /// <summary>不正アクセス検知</summary>
        /// <returns>false：イベントログの追加はなかった</returns>
        public static bool doDetect()
        {
            // One manager per pass: delete clears this job's earlier records after a pass without
            // errors, add records a failure code, and sendMail reports the result.
            WarnObstacleManager mgr = new WarnObstacleManager(WarnObstacleJobType.MonitoringDetect);
            bool isRecordAdd = false;
            try
            {
                List<AccessMonitoringRuleEditOnly> ruleList = null;
                List<EventLogTableBean> tables = null;

                using (var mdm = new AuditDBManager())
                {
                    ruleList = mdm.getAllMonitoringRuleList();

                    //ルールがない場合終了
                    if (ruleList.Count == 0)
                    {
                        // With no rules there is nothing to detect. Every listed table whose data
                        // status is neither DuringRecording nor Deleted gets monitoring status
                        // Recorded, the warnings are cleared, and the pass returns false without
                        // mailing.
                        tables = mdm.getEventTableListAM(int.MaxValue, EventLogTableDataStatus.DuringRecording, null, false);
                        foreach (var table in tables)
                        {
                            if (table.DataStatus != EventLogTableDataStatus.DuringRecording
                                && table.DataStatus != EventLogTableDataStatus.Deleted)
                            {
                                mdm.updateEventLogTableMonitoringStatus(table, EventLogTableDataStatus.Recorded);
                            }
                        }
                        mgr.delete();
                        return false;
                    }

                    //有効なイベントログ一覧を取得
                    tables = new List<EventLogTableBean>();
                    // Only tables of the share-access event type are considered.
                    var act = mdm.getAllActiveEventTable(typeof(Bravolia.Audit.ShareContentAccess).FullName);
                    foreach (var table in act)
                    {
                        logger.DebugFormat("イベントログ抽出：{0}({1})  detected: {2}", table.table_number, table.DataStatus, ruleList[0].detect_event_table_num);

                        // The bookmark table of ruleList[0] is the cut-off. A table being written
                        // or already written is queued when its number is at least that value. For
                        // example, with a bookmark on table 8, tables 8 and 9 are queued and table
                        // 7 is not.
                        if (table.DataStatus == EventLogTableDataStatus.DuringRecording || table.DataStatus == EventLogTableDataStatus.Recorded)
                        {
                            if (table.table_number >= ruleList[0].detect_event_table_num)
                            {
                                tables.Add(table);
                            }
                            else if (table.MonitoringDataStatus == EventLogTableDataStatus.DuringRecording
                                && table.DataStatus == EventLogTableDataStatus.Recorded)
                            {
                                // Older finished tables still flagged as monitoring in progress
                                // are closed by setting their monitoring status to Recorded.
                                mdm.updateEventLogTableMonitoringStatus(table, EventLogTableDataStatus.Recorded);
                            }
                        }
                        else if (table.MonitoringDataStatus == EventLogTableDataStatus.DuringRecording)
                        {
                            // Tables in any other data status are likewise closed on the
                            // monitoring side while they are still marked DuringRecording.
                            mdm.updateEventLogTableMonitoringStatus(table, EventLogTableDataStatus.Recorded);
                        }
                    }
                }

                AgentSetting setting = Common.SettingManager.getInstance().getSetting<AgentSetting>();
                // conf comes from copyObj on the shared DB setting, and only conf gets
                // CommandTimeout 3600. It is used for the detection connections, while the reads
                // above and the status updates below use the default manager.
                DBSetting conf = (DBSetting)setting.DB.copyObj();
                conf.CommandTimeout = 3600;

                foreach (var table in tables)
                {
                    logger.DebugFormat("検知対象：{0}", table.table_number);
                    foreach (var rule in ruleList)
                    {
                        // A rule whose bookmark is already past this table ends the rule loop for
                        // this table, so every later rule in ruleList is skipped for it as well.
                        // This relies on the order getAllMonitoringRuleList returns.
                        if (rule.detect_event_table_num > table.table_number)
                        {
                            logger.DebugFormat("次の対象へ：{0}（{1}）", table.table_number, rule.detect_event_table_num);
                            break;
                        }

                        // Each rule gets its own connection and transaction, so a failure in one
                        // rule keeps the bookmarks already committed for earlier rules.
                        using (AuditDBManager amdm = new AuditDBManager(conf))
                        {
                            amdm.beginTransaction();
                            // Stays 0 when the bookmark is on an earlier table. That 0 is passed
                            // as the upper id and stored as the new bookmark id, so the next pass
                            // on this table reads the real sequence value.
                            long currentID = 0;
                            if (rule.detect_event_table_num == table.table_number)
                            {
                                // The current value of the table's id sequence is the upper bound
                                // of this run. For example, with bookmark (5, 120) and current
                                // value 150, ids 120 and 150 are passed to detectShareContent and
                                // the bookmark becomes (5, 150).
                                currentID = amdm.getSerialCurrentValue(table.table_type, table.table_number, "id");

                                if (rule.detect_event_id == currentID)
                                {
                                    logger.DebugFormat("イベントログレコード追加無し　{0} : {1}", table.table_number, currentID);
                                    // Leaves the using block without a commit, so this rule's
                                    // bookmark is unchanged and the next rule is checked.
                                    continue;
                                }
                                if (rule.detect_event_id > currentID)
                                {
                                    logger.ErrorFormat("イベントログのシーケンス現在値({0})がブックマークの値({1})より小さいです", currentID, rule.detect_event_id);
                                    // A bookmark ahead of the sequence aborts the whole pass,
                                    // which is caught below as an unexpected error (-1).
                                    throw new InvalidOperationException("イベントログのシーケンス現在値がブックマークの値より小さいです");
                                }
                            }

                            // Inactive rules skip detection but still have their bookmark moved
                            // forward below, so events added while a rule is off are not scanned
                            // when it is turned on again.
                            if (rule.operation_status)
                            {
                                isRecordAdd = true;
                                AuditLogSearchConditions sc = rule.condition;
                                amdm.setCancelId(CancelId);
                                int ret = amdm.detectShareContent(rule.rule_id, rule.history_id,
                                    sc.time_created_start,
                                    sc.time_created_end,
                                    sc.ip_addressList, sc.ip_address_detail_condition,
                                    sc.user_domain_nameList, sc.user_domain_name_detail_condition,
                                    sc.share_path, sc.path_keywordList, sc.path_keyword_detail_condition,
                                    sc.subject_group_namesList, sc.subject_group_names_detail_condition,
                                    sc.getAccessList(),
                                    (long)sc.keywords, rule.detect_event_id, currentID, table.table_number,
                                    setting.Basic.ConvertedIndexType);
                                logger.InfoFormat("{0}が{2}で{1}件のデータを検知しました", rule.rule_name, ret, table.table_number);
                                // The per-rule count is handed to the periodic reporter.
                                AgentService.job.periodic.MonitoringDetectReporter.getInstance().addDetectCount(rule.rule_id, ret);
                            }
                            logger.DebugFormat("ブックマーク更新：{0}, {1}→{2}, {3}", rule.detect_event_table_num, rule.detect_event_id, table.table_number, currentID);
                            // The bookmark update and commit come only after detectShareContent
                            // returns, so if detection throws, the new bookmark is never
                            // committed.
                            amdm.updateAccessMonitoringRule(rule.rule_id, table.table_number, currentID);
                            amdm.commitTransaction();
                        }
                    }

                    using (AuditDBManager mdm = new AuditDBManager())
                    {
                        mdm.beginTransaction();
                        //テーブル統計情報更新
                        var asize = mdm.getAnalyzeTableSize(DBQueryUtil.getTableName(new MonitoringDetection() { table_number = table.table_number }), false);
                        mdm.updateEventLogTableAtMonitoringComp(table, asize);

                        //テーブル管理情報変更
                        if (table.data_status != (int)EventLogTableDataStatus.DuringRecording)
                            mdm.updateEventLogTableMonitoringStatus(table, EventLogTableDataStatus.Recorded);
                        mdm.commitTransaction();
                    }
                }

                // Reached only when every queued table completed, and it clears this job's earlier
                // warning records before sendMail.
                mgr.delete();
            }
            catch (FailDBControleException ex)
            {
                // A cancelled query (from Stop or Kill) returns false at once and skips sendMail,
                // so a shutdown raises no warning.
                if (ex.ErrorCode.Equals(FailDBControleException.QUERY_CANCELED))
                {
                    logger.Info("キャンセルされました：検知処理");
                    return false;
                }
                else
                {
                    mgr.add(CODE_DB_ERROR);
                    logger.Error("検知処理DBエラー", ex);
                }
            }
            catch (Exception ex)
            {
                mgr.add(CODE_UNEXPECTED_ERROR);
                logger.Error("検知処理予期しないエラー", ex);
            }
            // Runs after a completed pass and after non-cancel errors. The no-rule path and the
            // cancel path return before this point.
            mgr.sendMail();
            return isRecordAdd;
        }
        public static void cancelDetectSQL()
        {
            DBManagerBase.cancelSQL(CancelId);
        }

        public override void Kill()
        {
            // Cancels the in-flight detection query before the base kill, so the thread is not
            // held by a query allowed the 3600 timeout.
            cancelDetectSQL();
            base.Kill();
        }
        
        public override void Stop()
        {
            // Same as Kill: the running detection query is cancelled before the base stop.
            cancelDetectSQL();
            base.Stop();
        }
    }
}
