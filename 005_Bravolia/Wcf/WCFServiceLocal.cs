/*
 * Exposes the agent's management operations as one WCF service: access-monitoring rules, license
 * registration, managed agent servers, restore and archive of event-log tables, audit-log search,
 * service settings, the warning/obstacle list and attack detection. Each operation either opens
 * its own AuditDBManager in a using block for database work or calls the shared static remote
 * object. Most operations read that object, so it has to be assigned before requests arrive.
 * Errors follow one pattern: faults already built with a code pass through, and anything else is
 * logged and wrapped by ErrorInfo.createFault, mostly as code "00". Restore and archive requests
 * first run checkRestoreTables or checkMakeArchive, then update table status and hand the work to
 * remote.TableCtrl.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.ServiceModel;
using Common;
using Common.http;
using System.IO;
using Common.license;
using Common.wcf;
using System.Reflection;
using System.Diagnostics;
using System.Timers;
using Bravolia.Audit.DB;
using Bravolia.Audit.IO;
using Bravolia.Audit.Message;
using Bravolia.Audit.Compression;
using Bravolia.Audit.Firewall;

namespace Bravolia.Audit.Wcf
{
    /// <summary>
    /// One class implements eight controller contracts. Every exposed operation carries a
    /// WCFMethodAttribute code, and the two-letter prefix of the code groups related operations,
    /// for example AM for monitoring rules and AD for attack detection.
    /// </summary>
    [ServiceBehavior(Namespace = "wcf")]
    public class WCFServiceLocal : AccessMonitoringCtrl, AttackDetectionCtrl, LicenseSettingCtrl, ManagedAgentServerCtrl, RestorationCtrl, ShareAuditCtrl, SystemSettingCtrl, WarnObstacleCtrl
    {
        /// <summary>
        /// バージョン情報(ログに出力する)
        /// </summary>
        private static FileVersionInfo ver = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
        private static string verStr = String.Format("{0}.{1}.{2}", ver.FileMajorPart, ver.FileMinorPart, ver.FilePrivatePart);


        private static readonly ILogger logger = LogManager.GetLogger();
        /// <summary>
        /// Static, so it is shared by every service instance; Init clears it and Abort sets it.
        /// </summary>
        protected static bool _isAbort = false;
        /// <summary>
        /// Host-side object shared by all instances, holding settings, license data, managed
        /// servers and table control. It starts as null, so any operation that reads it before
        /// assignment fails with NullReferenceException, which the catch-all blocks report as fault
        /// "00".
        /// </summary>
        public static AppSrvRemoteObject remote = null;

        #region アクセス監視ルール

        /// <summary>
        /// Returns every stored monitoring rule as a display row. When getDetectCount is true, each
        /// row also gets detection counts for three time windows taken from the database.
        /// </summary>
        [WCFMethodAttribute("AM01")]
        public virtual List<AccessMonitoringRule> getAccessMonitoringRuleList(string MAServerId, bool getDetectCount)
        {
            try
            {
                // Filled inside the using block and returned after the manager is disposed, so the
                // database connection is closed before the reply is sent.
                List<AccessMonitoringRule> retVal = new List<AccessMonitoringRule>();
                using (AuditDBManager agentDBM = new AuditDBManager())
                {
                    List<AccessMonitoringRuleEditOnly> listVal = agentDBM.getMonitoringRuleList();
                    // These stay null when counts are not requested, so the null checks below skip
                    // them and the measure fields keep their default values.
                    Dictionary<string, int> cVal = null, dVal = null, wVal = null;
                    if (getDetectCount)
                    {
                        // Counts per rule id over windows of 4 hours, 1 day and 7 days. Each call
                        // also gets the install day-of-week setting cast to DayOfWeek, where 0 is
                        // Sunday.
                        cVal = agentDBM.getMonitoringDetectCount(new TimeSpan(4, 0, 0), (DayOfWeek)remote.Setting.Install_DOW);
                        dVal = agentDBM.getMonitoringDetectCount(new TimeSpan(1, 0, 0, 0), (DayOfWeek)remote.Setting.Install_DOW);
                        wVal = agentDBM.getMonitoringDetectCount(new TimeSpan(7, 0, 0, 0), (DayOfWeek)remote.Setting.Install_DOW);
                    }
                    // One output row per stored rule, in the order the database returned them.
                    // Only status, id and name are copied from the stored rule.
                    foreach (AccessMonitoringRuleEditOnly rule in listVal)
                    {
                        AccessMonitoringRule resultRule = new AccessMonitoringRule();
                        resultRule.operation_status = rule.operation_status;
                        resultRule.rule_id = rule.rule_id;
                        resultRule.rule_name = rule.rule_name;

                        // A rule with no detections in a window has no key in the dictionary. The
                        // ContainsKey check avoids a KeyNotFoundException and leaves that measure
                        // at its default.
                        if (cVal != null && cVal.ContainsKey(rule.rule_id))
                        {
                            resultRule.measure_numbers_1 = cVal[rule.rule_id];
                        }

                        if (dVal != null && dVal.ContainsKey(rule.rule_id))
                        {
                            resultRule.measure_numbers_2 = dVal[rule.rule_id];
                        }

                        if (wVal != null && wVal.ContainsKey(rule.rule_id))
                        {
                            resultRule.measure_numbers_3 = wVal[rule.rule_id];
                        }
                        retVal.Add(resultRule);
                    }
                }

                return retVal;
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }



        /// <summary>
        /// Loads one rule for editing by its id. An InvalidOperationException from the lookup is
        /// reported as fault "01" with a deleted-rule message and is not logged as an error.
        /// </summary>
        [WCFMethodAttribute("AM02")]
        public virtual AccessMonitoringRuleEditOnly getAccessMonitoringRuleEditOnly(string MAServerId, string ruleID)
        {
            try
            {
                using (AuditDBManager agentDBM = new AuditDBManager())
                {
                    return agentDBM.getAccessMonitoringRule(ruleID);
                }
            }
            catch (FaultException)
            {
                throw;
            }
            catch (InvalidOperationException)
            {
                //編集中(getのみ)に削除されていた場合起こりうる
                throw ErrorInfo.createFault("01", "このアクセス監視ルールは既に削除されています。");
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }


        /// <summary>
        /// Adds a new rule. The steps run in this order: read the license, check the limit on
        /// enabled rules, begin a transaction, assign a fresh id, set where detection starts,
        /// insert, commit.
        /// </summary>
        [WCFMethodAttribute("AM03")]
        public virtual void makeAccessMonitoringRule(string MAServerId, AccessMonitoringRuleEditOnly rule)
        {
            try
            {
                // The license is read before the database is opened, and a failure here goes
                // straight to the outer catch as "00".
                LicenseInfoBean licenseInfoBean = remote.GetLicenseData();
                try
                {
                    // Only FailDBControleException is handled by the inner catch. Faults thrown
                    // inside this block pass through it to the outer FaultException catch.
                    using (AuditDBManager agentDBM = new AuditDBManager())
                    {
                        //有効可能数チェック
                        if (rule.operation_status && !string.IsNullOrEmpty(licenseInfoBean.access_monitoring_rule_limit) &&
                            agentDBM.getEffectiveMonitoringRuleList().Count >= int.Parse(licenseInfoBean.access_monitoring_rule_limit))
                        {
                            // The limit applies only when the new rule is enabled and the license
                            // gives a limit. With limit "5" and five enabled rules already stored,
                            // 5 >= 5 raises fault "02"; with four stored, the insert goes ahead. A
                            // limit string that int.Parse cannot read throws FormatException and
                            // ends as "00".
                            throw ErrorInfo.createFault("02", "アクセス監視ルール有効可能数が上限に達しています。これ以上有効なルールを追加することは出来ません。");
                        }
                        // The transaction begins only after the limit check, so a rejected request
                        // never opens one.
                        agentDBM.beginTransaction();
                        // Any id sent by the client is replaced with a new GUID string.
                        rule.rule_id = Guid.NewGuid().ToString();
                        try
                        {
                            // Last() takes the final entry among the share access tables whose
                            // status is DuringRecording. The rule stores that table's number and
                            // the current value of its "id" serial as its detection starting
                            // point.
                            EventLogTableBean latest = agentDBM.getEventTableList(typeof(ShareContentAccess).ToString(), EventLogTableDataStatus.DuringRecording).Last();
                            rule.detect_event_table_num = latest.table_number;
                            rule.detect_event_id = agentDBM.getSerialCurrentValue(latest.table_type, latest.table_number, "id");
                        }
                        catch (InvalidOperationException)
                        {
                            // Last() throws InvalidOperationException when no table is recording.
                            // The starting point then becomes a table number computed from the
                            // current time and the install day of week, with event id 0.
                            rule.detect_event_table_num = QueryEventLogTable.createTableNumber(DateTime.Now, (DayOfWeek)remote.Setting.Install_DOW);
                            rule.detect_event_id = 0;
                        }
                        // The insert and the commit run in the same transaction; if addRecord
                        // throws, commitTransaction is skipped.
                        agentDBM.addRecord(rule);
                        agentDBM.commitTransaction();
                    }
                }
                catch (FailDBControleException ex)
                {
                    // A unique-key violation means a rule with the same name exists, and it
                    // becomes fault "01".
                    if (ex.ErrorCode.Equals(FailDBControleException.UNIQUE_VIOLATION))
                    {
                        throw ErrorInfo.createFault("01", "既に同名のルールが存在します。ルール名を異なる名前に変更してください。");
                    }
                    // Other database errors are logged here and rethrown as a plain Exception. The
                    // outer catch then logs them a second time and wraps them as "00".
                    logger.Error("DBエラーが発生しました。入力値に問題が無いか確認して下さい。Code:" + ex.ErrorCode, ex);
                    throw new Exception("DBエラーが発生しました。入力値に問題が無いか確認して下さい。 Code:" + ex.ErrorCode);
                }
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }


        /// <summary>
        /// Updates an existing rule. The limit check counts this rule as new only when it is not
        /// already among the enabled rules.
        /// </summary>
        [WCFMethodAttribute("AM04")]
        public virtual void changeAccessMonitoringRule(string MAServerId, AccessMonitoringRuleEditOnly rule)
        {
            try
            {
                // As in makeAccessMonitoringRule, the license is read outside the inner try, so a
                // failure here is reported as "00".
                LicenseInfoBean licenseInfoBean = remote.GetLicenseData();
                try
                {
                    using (AuditDBManager agentDBM = new AuditDBManager())
                    {
                        // The check runs only when the rule is saved as enabled under a license
                        // that has a limit. Disabling a rule, or a license without a limit, skips
                        // the database query entirely.
                        if (! string.IsNullOrEmpty(licenseInfoBean.access_monitoring_rule_limit) && rule.operation_status)
                        {
                            // A rule already in the enabled list does not add to the count. With
                            // limit 3 and enabled rules A, B and C, saving B still succeeds, while
                            // enabling a fourth rule D gives fault "02".
                            var list = agentDBM.getEffectiveMonitoringRuleList();
                            //有効可能数チェック
                            if (list.Where(old => old.rule_id == rule.rule_id).FirstOrDefault() == null
                                && list.Count >= int.Parse(licenseInfoBean.access_monitoring_rule_limit))
                            {
                                throw ErrorInfo.createFault("02", "アクセス監視ルール有効可能数が上限に達しています。これ以上有効なルールを追加することは出来ません。");
                            }
                        }

                        // No transaction is opened here, so the update is a single database call.
                        agentDBM.updateAccessMonitoringRule(rule);
                    }
                }
                catch (FailDBControleException ex)
                {
                    // The same name conflict as in makeAccessMonitoringRule becomes "01". Other
                    // database errors are rethrown unchanged and reach the catch-all as "00".
                    if (ex.ErrorCode.Equals(FailDBControleException.UNIQUE_VIOLATION))
                    {
                        throw ErrorInfo.createFault("01", "既に同名のルールが存在します。ルール名を異なる名前に変更してください。");
                    }
                    throw;
                }
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }



        /// <summary>
        /// Deletes a rule by id with one database call; nothing is checked before it.
        /// </summary>
        [WCFMethodAttribute("AM05")]
        public virtual void deleteAccessMonitoringRule(string MAServerId, string ruleID)
        {
            try
            {
                using (AuditDBManager agent = new AuditDBManager())
                {
                    agent.deleteMonitoringRule(ruleID);
                }
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }


        /// <summary>
        /// Searches share access events for monitoring detections. The query can be cancelled:
        /// setCancelId ties it to searchTargetInfo.CancelId, and
        /// cancelGetShareListAtAccessMonitoring later passes the same id to
        /// DBManagerBase.cancelSQL.
        /// </summary>
        [WCFMethodAttribute("AM06")]
        public virtual List<ShareContentAccess> getShareListAtAccessMonitoring(string MAServerId, AccessMonitoringSearchConditions searchConditions, AuditLogTargetInfo searchTargetInfo)
        {
            try
            {
                // The license is read before the manager opens; the access_monitoring flag is
                // tested just below.
                LicenseInfoBean licenseInfoBean = remote.GetLicenseData();
                List<ShareContentAccess> retVal = null;
                using (AuditDBManager agent = new AuditDBManager())
                {
                    // This license gate runs after the manager is created but before any query,
                    // and gives fault "04" when access monitoring is not licensed.
                    if (!licenseInfoBean.access_monitoring)
                    {
                        throw ErrorInfo.createFault("04", "現在のライセンスではアクセス監視機能を使用することはできません。");
                    }
                    try
                    {
                        // The cancel id has to be registered before the query starts, or a cancel
                        // request would have nothing to match.
                        agent.setCancelId(searchTargetInfo.CancelId);
                        // Paging inputs come from searchTargetInfo: a starting audit log id,
                        // whether to read after it, the table number and how many rows to return.
                        // The time range, rule id and sort order come from searchConditions.
                        retVal = agent.serchDetectShareContentAccess(
                                searchConditions.time_created_start,
                                searchConditions.time_created_end,
                                searchConditions.rule_id,
                                searchTargetInfo.AuditLogID,
                                searchTargetInfo.IsAfterSpecifiedID,
                                searchTargetInfo.EventLogTableNumber,
                                searchConditions.is_desc_of_time_created,
                                searchTargetInfo.NumberToGet);
                    }
                    catch (FailDBControleException ex)
                    {
                        // A missing table is explained through its monitoring status. The
                        // transaction is rolled back before the status lookup on the same manager.
                        // DuringRestore gives "02", Deleted gives "03", and any other status
                        // becomes InvalidOperationException, which the catch-all reports as "00".
                        if (ex.ErrorCode.Equals(FailDBControleException.TABLE_NOT_FOUND))
                        {
                            agent.Rollback();
                            EventLogTableBean target = agent.getEventTable(typeof(ShareContentAccess).FullName, searchTargetInfo.EventLogTableNumber);
                            switch (target.MonitoringDataStatus)
                            {
                                case EventLogTableDataStatus.DuringRestore:
                                    throw ErrorInfo.createFault("02", "このデータテーブルは復元中です");
                                case EventLogTableDataStatus.Deleted:
                                    throw ErrorInfo.createFault("03", "このデータテーブルは削除されています");
                                default:
                                    throw new InvalidOperationException("ステータス不整合：" + target.MonitoringDataStatus.ToString());
                            }

                        }
                        // A cancelled query is not an error for the caller: it is logged at info
                        // level and an empty list is returned.
                        if (ex.ErrorCode.Equals(FailDBControleException.QUERY_CANCELED))
                        {
                            logger.InfoFormat("キャンセルされました{0}", searchTargetInfo.CancelId);
                            return new List<ShareContentAccess>();
                        }
                        // Any other database error is rethrown and ends as "00".
                        throw;
                    }
                }
                return retVal;
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }



        /// <summary>
        /// Cancels a running search by its cancel id through the static DBManagerBase.cancelSQL, so
        /// it does not need the manager instance that started the query. The cancelled search then
        /// answers with an empty list.
        /// </summary>
        [WCFMethodAttribute("AM07")]
        public virtual void cancelGetShareListAtAccessMonitoring(string MAServerId, string CancelId)
        {
            try
            {
                logger.InfoFormat("キャンセル実行{0}", CancelId);
                DBManagerBase.cancelSQL(CancelId);
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }


        /// <summary>
        /// Returns the rule log entries for one audit event, identified by table type, table number
        /// and audit log id, copied into a new list.
        /// </summary>
        [WCFMethodAttribute("AM08")]
        public virtual List<AccessMonitoringRuleLog> getAccessMonitoringRuleLogList(string MAServerId, string table_type, int table_number, Int64 auditLogID)
        {
            try
            {
                List<AccessMonitoringRuleLog> retVal = new List<AccessMonitoringRuleLog>();
                using (AuditDBManager agent = new AuditDBManager())
                {
                    retVal.AddRange(agent.getMonitoringRuleLogList(table_type, table_number, auditLogID));
                }
                return retVal;
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }
        #endregion

        #region ライセンス設定
        /// <summary>
        /// 有効期限が過ぎているか?
        /// </summary>
        [WCFMethodAttribute("LS01")]
        public virtual bool isInExpirationDate(string MAServerId)
        {
            try
            {
                LicenseInfoBean licenseInfoBean = remote.GetLicenseData();
                return !licenseInfoBean.isValidityOver;
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        /// <summary>
        /// 登録データ取得
        /// </summary>
        [WCFMethodAttribute("LS02")]
        public virtual LicenseInfoBean getRegisteredLicenseInfo(string MAServerId)
        {
            try
            {
                // Returns the license object from the remote side without changes.
                return remote.GetLicenseData();
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        /// <summary>
        /// VVAULTのログイン情報確認
        /// </summary>
        [WCFMethodAttribute("LS03")]
        public virtual bool isPossibleLogin(string MAServerId, string loginID, string password)
        {
            try
            {
                Dictionary<string, string> content = new Dictionary<string, string>();
                content.Add("userid", loginID);
                content.Add("password", password);
                // The saved proxy setting is used here, unlike checkLicenseServerAccess, which
                // takes its proxy as an argument.
                AgentSetting setting = remote.Setting;
                HttpClientController clientController = getLisenceHttpCtrl(setting.WebSiteProxy);
                string retVal = clientController.PostString(setting.WebSiteUrl + "web/infi/checkLogin", content);
                JavaXML xml = new JavaXML(retVal);
                // An error message in the XML reply becomes fault "02" carrying that message, and
                // an HTTP failure becomes "01". The method therefore answers true or throws;
                // callers never get false.
                string error = Utils.getErrorMsg(xml);
                if (error != null)
                {
                    throw ErrorInfo.createFault("02", error);
                }
                return true;
            }
            catch (FaultException)
            {
                throw;
            }
            catch (HttpException e)
            {
                logger.Error("01", e); throw ErrorInfo.createFault("01", e);
            }
            catch (Exception e)
            {
                logger.Error("00", e); throw ErrorInfo.createFault("00", e);
            }
        }

        /// <summary>
        /// 有効ライセンス情報の一覧を取得
        /// </summary>
        [WCFMethodAttribute("LS04")]
        public virtual List<ActivationDataBean> getActivationDataList(string MAServerId, string loginID, string password)
        {
            try
            {
                // Sends the same credential fields as isPossibleLogin plus user_version, which is
                // set through the indexer.
                Dictionary<string, string> content = new Dictionary<string, string>();
                content.Add("userid", loginID);
                content.Add("password", password);
                content["user_version"] = verStr;
                AgentSetting setting = remote.Setting;
                HttpClientController clientController = getLisenceHttpCtrl(setting.WebSiteProxy);
                string retVal = clientController.PostString(setting.WebSiteUrl + "web/infi/getListAudit", content);
                JavaXML xml = new JavaXML(retVal);
                string error = Utils.getErrorMsg(xml);
                if (error != null)
                {
                    throw ErrorInfo.createFault("02", error);
                }
                // The LicenseList element under the reply root is converted into the returned
                // list. An error reply is caught one step earlier, so this line runs only when the
                // site reported no error.
                return xml.convToList<ActivationDataBean>(xml.getRootDict()["LicenseList"]);
            }
            catch (FaultException)
            {
                throw;
            }
            catch (HttpException e)
            {
                logger.Error("01", e); throw ErrorInfo.createFault("01", e);
            }
            catch (Exception e)
            {
                logger.Error("00", e); throw ErrorInfo.createFault("00", e);
            }
        }

        /// <summary>
        /// Builds a new HttpClientController for every request, with the given proxy setting
        /// applied.
        /// </summary>
        private HttpClientController getLisenceHttpCtrl(ProxySetting prxy)
        {
            HttpClientController clientController = new HttpClientController();
            clientController.setProxy(prxy);
            return clientController;
        }

        /// <summary>
        /// Asks the license site for the license mode. activationid and licensecode are sent only
        /// when they are given; requestkey is always sent.
        /// </summary>
        [WCFMethodAttribute("LS06")]
        public virtual LicenseModeBean getLicenseMode(string MAServerId, string loginID, string password, string licenseCode, string activationId)
        {
            try
            {
                Dictionary<string, string> content = new Dictionary<string, string>();
                content.Add("userid", loginID);
                content.Add("password", password);
                if (activationId != null)
                {
                    content.Add("activationid", activationId);
                }
                // The request key is computed from licenseCode even when licenseCode is null and
                // therefore not sent.
                content.Add("requestkey", remote.GetLicenseRequestKey(licenseCode));
                if (licenseCode != null)
                {
                    content.Add("licensecode", licenseCode);
                }
                content["user_version"] = verStr;

                AgentSetting setting = remote.Setting;
                HttpClientController clientController = getLisenceHttpCtrl(setting.WebSiteProxy);
                string retVal = clientController.PostString(setting.WebSiteUrl + "web/infi/getLicenseMode", content);
                JavaXML xml = new JavaXML(retVal);
                string error = Utils.getErrorMsg(xml);
                if (error != null)
                {
                    throw ErrorInfo.createFault("02", error);
                }
                // The whole reply root is converted into a LicenseModeBean.
                return xml.convTo<LicenseModeBean>(xml.getRootDict());
            }
            catch (FaultException)
            {
                throw;
            }
            catch (HttpException e)
            {
                logger.Error("01", e); throw ErrorInfo.createFault("01", e);
            }
            catch (Exception e)
            {
                logger.Error("00", e); throw ErrorInfo.createFault("00", e);
            }
        }

        /// <summary>
        /// Builds the same request as getLicenseMode but sends it to getLicenseData. The text of
        /// the LicenseKey element is then stored through remote.UpdateLicenseData as UTF-8 bytes.
        /// </summary>
        [WCFMethodAttribute("LS07")]
        public virtual void registerSpecifiedActivationData(string MAServerId, string loginID, string password, string licenseCode, string activationId)
        {
            try
            {
                Dictionary<string, string> content = new Dictionary<string, string>();
                content.Add("userid", loginID);
                content.Add("password", password);
                if (activationId != null)
                {
                    content.Add("activationid", activationId);
                }
                content.Add("requestkey", remote.GetLicenseRequestKey(licenseCode));
                if (licenseCode != null)
                {
                    content.Add("licensecode", licenseCode);
                }
                content["user_version"] = verStr;

                AgentSetting setting = remote.Setting;
                HttpClientController clientController = getLisenceHttpCtrl(setting.WebSiteProxy);
                string retVal = clientController.PostString(setting.WebSiteUrl + "web/infi/getLicenseData", content);
                JavaXML xml = new JavaXML(retVal);
                string error = Utils.getErrorMsg(xml);
                if (error != null)
                {
                    throw ErrorInfo.createFault("02", error);
                }
                // Reached only after the error check, so the reply is expected to hold a
                // LicenseKey element at the root.
                string data = xml.getRootDict()["LicenseKey"].InnerText;
                // An InvalidLicenseException raised while storing the key is reported as fault
                // "03" and is not hidden as "00".
                remote.UpdateLicenseData(Encoding.UTF8.GetBytes(data));
            }
            catch (FaultException)
            {
                throw;
            }
            catch (HttpException e)
            {
                logger.Error("01", e); throw ErrorInfo.createFault("01", e);
            }
            catch (InvalidLicenseException e)
            {
                logger.Error("03", e); throw ErrorInfo.createFault("03", e);
            }
            catch (Exception e)
            {
                logger.Error("00", e); throw ErrorInfo.createFault("00", e);
            }
        }

        /// <summary>
        /// Returns the request key for the given license code as a UTF-8 stream for download.
        /// Unlike most operations, it takes one message object instead of an MAServerId.
        /// </summary>
        [WCFMethodAttribute("LS08")]
        public virtual LicenseFileData getLicenseFileData(LicenseFileDataRequest licenseFileDataRequest)
        {
            try
            {
                // ライセンスコード
                string licenseCode = licenseFileDataRequest.LicenseCord;
                // 端末情報取得
                string requestKey = remote.GetLicenseRequestKey(licenseCode);
                // The MemoryStream wraps a byte array built from the key, so the reply holds the
                // whole key in memory.
                return new LicenseFileData()
                {
                    Data = new MemoryStream(Encoding.UTF8.GetBytes(requestKey))
                };
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        /// <summary>
        /// Reads the uploaded license file completely into memory before storing it.
        /// </summary>
        [WCFMethodAttribute("LS09")]
        public virtual void registerSpecifiedLicenseFileData(LicenseFileData licenseFileData)
        {
            try
            {
                MemoryStream ms = new MemoryStream();
                // Fixed buffer of 10240 bytes, reused for every read.
                Byte[] buff = new Byte[10240];
                int retVal;
                // Copies chunk by chunk until Read returns 0. A 25000-byte upload can arrive as
                // reads of 10240, 10240 and 4520 bytes, or as smaller reads, since a stream may
                // return fewer bytes than requested.
                while ((retVal = licenseFileData.Data.Read(buff, 0, 10240)) > 0)
                {
                    ms.Write(buff, 0, retVal);
                }
                ms.Flush();
                // The whole byte array goes to UpdateLicenseData. An IOException is reported as
                // "01" with its message, and an InvalidLicenseException as "02".
                remote.UpdateLicenseData(ms.ToArray());
            }
            catch (FaultException)
            {
                throw;
            }
            catch (IOException e)
            {
                logger.Error("01", e);
                throw ErrorInfo.createFault("01", "ライセンスファイルの保存に失敗しました：" + e.Message);
            }
            catch (InvalidLicenseException e)
            {
                logger.Error("02", e);
                throw ErrorInfo.createFault("02", e);
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        [WCFMethodAttribute("LS10")]
        public virtual bool isNextConfirmationDateOver(string MAServerId)
        {
            return false;
        }

        /// <summary>
        /// Tests whether the license web site can be reached through the proxy passed in, not the
        /// saved one. The page text is discarded, and any successful GET returns true.
        /// </summary>
        [WCFMethodAttribute("LS11")]
        public virtual bool checkLicenseServerAccess(string MAServerId, ProxySetting psetting)
        {
            try
            {
                HttpClientController http = getLisenceHttpCtrl(psetting);
                string retVal = http.GetString(remote.Setting.WebSiteUrl);
                return true;
            }
            catch (HttpException e)
            {
                logger.Error("01", e); throw ErrorInfo.createFault("01", e);
            }
            catch (Exception e)
            {
                logger.Error("00", e); throw ErrorInfo.createFault("00", e);
            }
        }

        /// <summary>
        /// Makes the remote side reload its license data. HTTP failures map to "01" and invalid
        /// license data to "02".
        /// </summary>
        [WCFMethodAttribute("LS12")]
        public virtual bool reloadLicense(string MAServerId)
        {
            try
            {
                remote.ReloadLicenseData();
                return true;
            }
            catch (HttpException e)
            {
                logger.Error("01", e); throw ErrorInfo.createFault("01", e);
            }
            catch (InvalidLicenseException e)
            {
                logger.Error("02", e); throw ErrorInfo.createFault("02", e);
            }
            catch (Exception e)
            {
                logger.Error("00", e); throw ErrorInfo.createFault("00", e);
            }
        }
        #endregion

        #region エージェント管理
        /// <summary>
        /// Returns the local server first, followed by all managed servers unless the local license
        /// has lapsed. With two managed servers the result is [local, m1, m2]; with a lapsed
        /// license it is [local].
        /// </summary>
        [WCFMethodAttribute("MA01")]
        public List<ManagedAgentServerInfo> getManagedAgentServerInfoList()
        {
            try
            { 
                // A null id asks remote.getMAServer for the local server.
                // getManagedAgentServerInfo uses the same convention for an empty id.
                ManagedAgentServerInfo local = remote.getMAServer(null);

                List<ManagedAgentServerInfo> list = local.IsLicenseLapse ? new List<ManagedAgentServerInfo>() : remote.getAllMAServers();
                // Insert at index 0 keeps the local server at the head of the list in both cases.
                list.Insert(0, local);

                return list;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        /// <summary>
        /// Converts each managed server info into its plain data object with getData and keeps the
        /// order.
        /// </summary>
        [WCFMethodAttribute("MA02")]
        public List<ManagedAgentServer> getManagedAgentServerList()
        {
            try
            {
                List<ManagedAgentServerInfo> list = remote.getAllMAServers();
                List<ManagedAgentServer> datas = new List<ManagedAgentServer>(list.Count);
                foreach (ManagedAgentServerInfo info in list)
                {
                    datas.Add(info.getData());
                }

                return datas;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }

        }

        /// <summary>
        /// 管理対象サーバーを登録する。
        /// </summary>
        [WCFMethodAttribute("MA03")]
        public String addManagedAgentServer(List<ManagedAgentServer> server)
        {
            try
            {                
                if (remote.getMAServer(null).LicenseType != 2) //アンマネージ
                {
                    throw ErrorInfo.createFault("01", "現在のライセンスでは管理対象サーバーを追加することはできません。");
                }

                // Returns the ServerID of the first entry of the added result. An empty result
                // throws ArgumentOutOfRangeException, which ends as "00".
                return remote.addMAData(server)[0].ServerID;
            }
            catch (FaultException<ErrorInfo>)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        /// <summary>
        /// 管理対象サーバーの情報を更新する。
        /// </summary>
        [WCFMethodAttribute("MA04")]
        public void updateManagedAgentServer(List<ManagedAgentServer> server)
        {
            try
            {
                remote.updateMAData(server);
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        /// <summary>
        /// 管理対象サーバーを削除する。
        /// </summary>
        [WCFMethodAttribute("MA05")]
        public void deleteManagedAgentServer(List<String> MAServerId)
        {
            try
            {
                remote.deleteMAData(MAServerId);
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        /// <summary>
        /// 管理対象サーバーの情報が正しいか確認。
        /// </summary>
        public bool checkManagedAgentServer(ManagedAgentServer server)
        {
            _checkManagedAgentServer(server);
            return true;
        }

        /// <summary>
        /// Runs a connection test and turns each known failure state into fault "01" with its own
        /// message.
        /// </summary>
        [WCFMethodAttribute("MA06")]
        public ManagedAgentServerInfo _checkManagedAgentServer(ManagedAgentServer server)
        {
            try
            { 
                // The second argument is false here, whereas getManagedAgentServerInfo passes
                // true.
                ManagedAgentServerInfo info = remote.checkMAServer(server,false);

                String msg = null;
                switch (info.ServerStatus)
                {
                    case ManagedAgentServerStatus.AccountNameOrPasswordInputMiss:
                        msg = "接続テストに失敗しました。アカウント名またはパスワードを確認してください。";
                        break;
                    case ManagedAgentServerStatus.NotSupportAgentVersion:
                        msg = "接続テストに失敗しました。接続先のバージョンをアップデートしてください。";
                        break;
                    case ManagedAgentServerStatus.NotRunning:
                        msg = "接続テストに失敗しました。接続先のエージェントが起動しているか確認してください。";
                        break;
                    case ManagedAgentServerStatus.NotFound:
                        // NotFound adds the server's own error message on a new line after the
                        // fixed text.
                        msg = "接続テストに失敗しました。ネットーワーク接続を確認してください。" + Environment.NewLine + info.ErrorMessage;
                        break;
                    case ManagedAgentServerStatus.Connected:
                        logger.Info("接続成功");
                        break;
                    // A status not listed here is only logged as a warning, and the info is
                    // returned as if the test had passed.
                    default:
                        logger.Warn("予期しないコード：" + info.ServerStatus.ToString());
                        break;
                }

                // msg is set only by the four failure cases, so Connected and unknown statuses
                // both fall through to the return.
                if (msg != null)
                {
                    throw ErrorInfo.createFault("01", msg);
                }

                return info;
            }
            catch (FaultException<ErrorInfo>)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }
     
        /// <summary>
        /// 管理対象サーバーから接続を切断する。
        /// </summary>
        [WCFMethodAttribute("MA07")]
        public void stopConnection(String MAServerId)
        {
            // Marks the server as Disconnection through remote.updateMAServerStat. This method
            // only changes that status.
            try
            {
                remote.updateMAServerStat(MAServerId, ManagedAgentServerStatus.Disconnection);
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        /// <summary>
        /// 管理対象サーバーとの接続を試みる。
        /// </summary>
        [WCFMethodAttribute("MA08")]
        public void tryConnection(String MAServerId)
        {
            // Marks the server as DuringConnection, in the same way that stopConnection marks it
            // as disconnected.
            try
            {
                remote.updateMAServerStat(MAServerId, ManagedAgentServerStatus.DuringConnection);
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        /// <summary>
        /// A null or empty id returns the local server without a connection test. Any other id is
        /// looked up and then tested with checkMAServer(…, true), and the tested info is returned.
        /// </summary>
        [WCFMethodAttribute("MA09")]
        public ManagedAgentServerInfo getManagedAgentServerInfo(String MAServerId)
        {
            try
            {
                if (String.IsNullOrEmpty(MAServerId)) //localAgent要求
                {
                    return remote.getMAServer(null);
                }
                ManagedAgentServerInfo info = remote.getMAServer(MAServerId);
                // The server info is converted back to plain data with getData so it can be tested
                // like a newly entered server.
                return remote.checkMAServer(info.getData(), true);
            }
            catch (FaultException<ErrorInfo>)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        [WCFMethodAttribute("MA10")]
        public void setManagedAgentProxy(ProxySetting proxy){
            try
            {
                // Stores the proxy used for managed agent connections on the remote side;
                // getManagedAgentProxy reads it back.
                remote.SetMAProxy(proxy);
            }
            catch (FaultException<ErrorInfo>)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        [WCFMethodAttribute("MA11")]
        public ProxySetting getManagedAgentProxy(){
            try
            {
                // Returns whatever proxy the remote side currently holds.
                return remote.GetMAProxy();
            }
            catch (FaultException<ErrorInfo>)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        /// <summary>
        /// 指定したセッションIDのMaagedAgentServerInfoを更新
        /// </summary>
        [WCFMethodAttribute("MA12")]
        public ManagedAgentServerInfo ReloadManagedAgentServerInfo(String serverId)
        {
            try
            {
                // Asks the remote side to rebuild the info for one server id and returns the
                // result.
                return remote.ReloadMAServerInfo(serverId);
            }
            catch (FaultException<ErrorInfo>)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }
        #endregion

        #region 各種障害対応
        [WCFMethodAttribute("RS01")]
        public virtual void forceRestoration(String MAServerId)
        {
            try
            {
                // Hands a forced restoration to the remote side.
                remote.forceRestoration();
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }


        [WCFMethodAttribute("RS10")]
        public virtual void startCreateIndex(String MAServerId, List<EventLogTableBean> targets)
        {
            try
            {
                //オンライン中のDBにてCREATE INDEXを実行する
                foreach (EventLogTableBean elTableInfo in targets)
                {
                    // One TableCtrl request per table, in list order. If a call throws, the tables
                    // after it are not requested, while the ones before it have already been
                    // dispatched.
                    remote.TableCtrl(AppSrvRemoteObject.TableCtrlType.CreatePGIndex, elTableInfo);
                }
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }
        #endregion

        #region 監査ログ検索
        /// <summary>
        /// 共有イベントログ一覧取得
        /// </summary>
        /// <param name="MAServerId">HTTPデータの場合 エージェントAPIにアクセスするためのサーバのエンドポイントID、DBデータの場合は null を設定</param>
        /// <param name="searchConditions">共有イベントログ検索条件</param>
        /// <param name="searchTargetInfo">共有イベントログ検索対象情報</param>
        /// <returns>共有イベントログ 一覧</returns>
        [WCFMethodAttribute("SA01")]
        public virtual List<ShareContentAccess> getSareList(String MAServerId, AuditLogSearchConditions searchConditions, AuditLogTargetInfo searchTargetInfo)
        {
            try
            {
                //取得するリスト
                List<ShareContentAccess> retVal = null;
                using (AuditDBManager agent = new AuditDBManager())
                {
                    try
                    {
                        // Registered before the query so that cancelGetShareList can stop it by
                        // the same id.
                        agent.setCancelId(searchTargetInfo.CancelId);
                        // keywords is cast to long, and the index type is read from the
                        // SettingManager singleton instead of remote.Setting.
                        retVal = agent.serchShareContentAccess(
                            searchConditions.time_created_start,
                            searchConditions.time_created_end,
                            searchConditions.ip_addressList,
                            searchConditions.ip_address_detail_condition,
                            searchConditions.user_domain_nameList,
                            searchConditions.user_domain_name_detail_condition,
                            searchConditions.share_path,
                            searchConditions.path_keywordList,
                            searchConditions.path_keyword_detail_condition,
                            searchConditions.subject_group_namesList,
                            searchConditions.subject_group_names_detail_condition,
                            searchConditions.getAccessList(),//アクセス種類
                            (long)searchConditions.keywords,//キーワード
                            searchTargetInfo.AuditLogID,
                            searchTargetInfo.IsAfterSpecifiedID,
                            searchTargetInfo.EventLogTableNumber,
                            searchConditions.is_desc_of_time_created,
                            searchTargetInfo.NumberToGet,
                            Common.SettingManager.getInstance().getSetting<AgentSetting>().Basic.ConvertedIndexType);
                    }
                    catch (FailDBControleException ex)
                    {
                        // A missing table is rolled back and then looked up by type and number.
                        // DuringRestore gives "02", Deleted gives "03", and anything else goes
                        // through InvalidOperationException to "00".
                        if (ex.ErrorCode.Equals(FailDBControleException.TABLE_NOT_FOUND))
                        {
                            agent.Rollback();
                            EventLogTableBean target = agent.getEventTable(typeof(ShareContentAccess).FullName, searchTargetInfo.EventLogTableNumber);
                            switch (target.DataStatus)
                            {
                                case EventLogTableDataStatus.DuringRestore:
                                    throw ErrorInfo.createFault("02", "このデータテーブルは復元中です");
                                case EventLogTableDataStatus.Deleted:
                                    throw ErrorInfo.createFault("03", "このデータテーブルは削除されています");
                                default:
                                    throw new InvalidOperationException("ステータス不整合：" + target.DataStatus.ToString());
                            }

                        }
                        // A cancelled query is logged at info level and answered with an empty
                        // list instead of a fault.
                        if (ex.ErrorCode.Equals(FailDBControleException.QUERY_CANCELED))
                        {
                            logger.InfoFormat("キャンセルされました{0}", searchTargetInfo.CancelId);
                            return new List<ShareContentAccess>();
                        }
                        // Other database errors are logged and rethrown as a plain Exception,
                        // which the outer catch logs again and wraps as "00".
                        logger.Error("DBエラーが発生しました。入力値に問題が無いか確認して下さい。Code:" + ex.ErrorCode, ex);
                        throw new Exception("DBエラーが発生しました。入力値に問題が無いか確認して下さい。 Code:" + ex.ErrorCode);
                    }    
                }
                return retVal;
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }


        /// <summary>
        /// Cancels an audit search by its cancel id through the static DBManagerBase.cancelSQL, in
        /// the same way as cancelGetShareListAtAccessMonitoring.
        /// </summary>
        [WCFMethodAttribute("SA02")]
        public virtual void cancelGetShareList(String MAServerId, string CancelId)
        {
            try
            {
                logger.InfoFormat("キャンセル実行{0}", CancelId);
                DBManagerBase.cancelSQL(CancelId);
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }
        #endregion

        #region 監査ログ設定
        /// <summary>
        /// テーブル一覧を取得する
        /// </summary>
        /// <param name="MAServerId">HTTPデータの場合 エージェントAPIにアクセスするためのサーバのエンドポイントID、DBデータの場合は null を設定</param>
        /// <param name="table_type">データテーブルの種類</param>
        /// <returns>テーブル一覧</returns>
        [WCFMethodAttribute("SS01")]
        public virtual List<EventLogTableBean> getTableList(String MAServerId, String table_type)
        {
            try
            {
                List<EventLogTableBean> retVal = null;

                using (AuditDBManager agentDBM = new AuditDBManager())
                {
                    // The manager is disposed before any file system work starts, so the
                    // connection is not held during directory listing.
                    retVal = agentDBM.getAllActiveEventTable(table_type);
                }

                AgentSetting setting = remote.Setting;
                if (setting.Basic.Arc_Maintenance_Exec)
                {
                    // Starts empty, so if the archive folder is missing or cannot be listed, every
                    // table below gets the -1 placeholder size.
                    List<FileInfo> archieveFiles = new List<FileInfo>();
                    try
                    {
                        DirectoryInfo archieveDir = new DirectoryInfo(setting.Basic.Arc_Dir);
                        if (archieveDir.Exists)
                        {
                            // Only file names containing ".dmp" are candidates. The list is
                            // consumed as tables claim files.
                            archieveFiles = new List<FileInfo>(archieveDir.GetFiles("*.dmp*"));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A listing error is only logged as a warning, and the tables are still
                        // returned.
                        logger.Warn("アーカイブフォルダ内ファイルの一覧取得に失敗", setting.Basic.Arc_Dir, ex);
                    }
                    foreach (EventLogTableBean eltb in retVal)
                    {
                        try
                        {
                            // The displayed name comes from the path built with true, while
                            // matching uses the name without extension from the path built with
                            // false.
                            String fn = Path.GetFileName(setting.Basic.getAuditDmpFilePath(eltb, true));
                            String fntmp = Path.GetFileNameWithoutExtension(setting.Basic.getAuditDmpFilePath(eltb, false));
                            // Case-insensitive prefix match on that name. For a stem S, both
                            // "S.dmp" and "s.dmp.x" match, and the first one in the directory
                            // listing wins.
                            int idx = archieveFiles.FindIndex(fi => fi.Name.ToLower().StartsWith(fntmp.ToLower()));
                            if (idx >= 0)
                            {
                                eltb.ArchiveDataInfo = new ArchiveInfo() { ArchiveDataSize = archieveFiles[idx].Length, ArchiveFileName = fn };
                                // The matched file is removed from the candidates so no later
                                // table can claim it. The audit match runs before the monitoring
                                // match, so a file that fits both is taken by the audit side.
                                archieveFiles.RemoveAt(idx);
                            }
                            else
                            {
                                // Size -1 marks an archive that was expected but not found, while
                                // the expected name is still shown.
                                eltb.ArchiveDataInfo = new ArchiveInfo() { ArchiveDataSize = -1, ArchiveFileName = fn }; //ダミー
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure for one table is logged at debug level and leaves that
                            // table's audit archive info unset. The loop continues with the
                            // monitoring archive and the next table.
                            logger.Debug("ログアーカイブファイル取得失敗：" + eltb.table_number, ex);
                        }

                        try
                        {
                            String fn2 = Path.GetFileName(setting.Basic.getMonitoringDmpFilePath(eltb)).ToLower();
                            // Monitoring archives are matched by exact file name, compared in
                            // lower case, not by prefix.
                            int idx2 = archieveFiles.FindIndex(fi => fi.Name.ToLower().Equals(fn2.ToLower()));
                            if (idx2 >= 0)
                            {
                                eltb.MonitoringArchiveDataInfo = new ArchiveInfo() {ArchiveDataSize = archieveFiles[idx2].Length, ArchiveFileName = fn2 };
                                archieveFiles.RemoveAt(idx2);
                            }
                            else
                            {
                                // Same -1 placeholder for a missing monitoring archive; the
                                // lowercased expected name is kept.
                                eltb.MonitoringArchiveDataInfo = new ArchiveInfo() { ArchiveDataSize = -1, ArchiveFileName = fn2 }; //ダミー
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Debug("検知アーカイブファイル取得失敗：" + eltb.table_number, ex);
                        }
                    }
                }

                // Copied into a list so that matched entries can be removed as the tables are
                // processed. This part runs whether archive maintenance is on or off.
                List<RestorationTable> restorationInfoList = new List<RestorationTable>(remote.getAllRestorationTables());
                
                if (restorationInfoList != null && restorationInfoList.Count > 0)
                {
                    foreach (EventLogTableBean eltb in retVal)
                    {
                        // Stops walking the tables once every restoration entry has been applied.
                        if (restorationInfoList.Count == 0)
                        {
                            break;
                        }
                        // Matches on both table number and table type. The matched restoration
                        // status overwrites DataStatus, and the entry is removed so that it is
                        // applied only once.
                        int idx = restorationInfoList.FindIndex(x => x.TableNumber == eltb.table_number && x.TableType.Equals(eltb.table_type));
                        if (idx >= 0)
                        {
                            eltb.DataStatus = restorationInfoList[idx].Status;
                            restorationInfoList.RemoveAt(idx);
                        }
                    }
                }

                return retVal;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }


        /// <summary>
        /// エージェントサービス設定を取得する
        /// </summary>
        /// <param name="MAServerId">HTTPデータの場合 エージェントAPIにアクセスするためのサーバのエンドポイントID、DBデータの場合は null を設定</param>
        /// <returns>エージェントサービス設定</returns>
        [WCFMethodAttribute("SS02")]
        public virtual ServiceSetting getAgentSetting(String MAServerId)
        {
            try
            {
                ServiceSetting retVal = new ServiceSetting(remote.Setting);
                if (remote.Setting.Basic.IsAutoCSVOutput)
                {
                    retVal.CSVOutputStatus = CSVOutputStatus.Waiting;
                }
                else
                {
                    retVal.CSVOutputStatus = CSVOutputStatus.Stopping;
                }
                // Checked last so that a running output is reported even when automatic output is
                // switched off.
                if (remote.IsRunningCSVOutput())
                {
                    retVal.CSVOutputStatus = CSVOutputStatus.Running;
                }
                return retVal;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        /// <summary>
        /// エージェントサービスを設定する
        /// </summary>
        /// <param name="MAServerId">HTTPデータの場合 エージェントAPIにアクセスするためのサーバのエンドポイントID、DBデータの場合は null を設定</param>
        /// <param name="setting">設定</param>
        [WCFMethodAttribute("SS03")]
        public virtual void setAgentSetting(String MAServerId, ServiceSetting setting)
        {
            try
            {
                AgentSetting oldSetting = remote.Setting;
                // Converted only so that the license checks can compare it with the current
                // setting.
                AgentSetting newSetting = setting.convert();
                LicenseInfoBean lic = remote.GetLicenseData();
                // Fault "11" names the license maximum in weeks when the new setting exceeds the
                // table limit.
                if (lic.checkMaxTableLmitOver(oldSetting, newSetting))
                {
                    throw ErrorInfo.createFault("11", "現在のライセンスで保存できるDBデータ保存期間は" + lic.max_table_lmit + "週間までです。");
                }

                // Fault "10" when checkArchiveProhibited rejects the change from the old setting
                // to the new one.
                if (lic.checkArchiveProhibited(oldSetting, newSetting))
                {
                    throw ErrorInfo.createFault("10", "現在のライセンスではアーカイブ機能を利用することができません。");
                }

                // The temp folder is checked only when it is given and differs from the current
                // one; an unchanged folder skips both checks.
                if (setting.Basic.Tmp_Dir != null && !setting.Basic.Tmp_Dir.Equals(oldSetting.Basic.Tmp_Dir))
                {
                    if (!Directory.Exists(setting.Basic.Tmp_Dir)){
                        throw ErrorInfo.createFault("03", "一時ファイル保存先が不正です。");
                    }
                    // A folder that does not exist is refused with "03", and one that already
                    // contains History.ves with "06".
                    if (File.Exists(Path.Combine(setting.Basic.Tmp_Dir, "History.ves")))
                    {
                        throw ErrorInfo.createFault("06", "履歴ファイルが残っているフォルダを一時ファイル保存先に指定することはできません。");
                    }
                }
                remote.UpdateSetting(setting);
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }


        /// <summary>
        /// DB保存先の情報を取得する
        /// </summary>
        /// <param name="MAServerId">HTTPデータの場合 エージェントAPIにアクセスするためのサーバのエンドポイントID、DBデータの場合は null を設定</param>
        /// <returns>DB保存先の情報</returns>
        [WCFMethodAttribute("SS04")]
        public virtual DBDataSavedDestinationInfo getDBDataSavedDistinationInfo(String MAServerId)
        {
            try
            {
                long free = 0, all = 0;
                // getDriveSpace fills free and all through its ref arguments.
                PhysicalFileUtil.getDriveSpace(remote.Setting.DB.DB_Data_Dir, ref free, ref all);
                remote.CallWarnObstacle(WarnObstacleJobType.EnvironmentCheck, -6, false);

                // The threshold flag comes from checkDBDataFree, applied to the free byte count
                // just read.
                DBDataSavedDestinationInfo retVal = new DBDataSavedDestinationInfo() { 
                    DBDataStorageCapacity = all, 
                    DBDataStorageRemainingAmount = free, 
                    IsDBDataExceededThreshold = remote.Setting.checkDBDataFree(free) 
                };

                try
                {
                    // A failure while reporting -4 is only logged as a warning, so the space
                    // information is still returned.
                    remote.CallWarnObstacle(WarnObstacleJobType.EnvironmentCheck, -4, retVal.IsDBDataExceededThreshold);
                }
                catch (Exception ex)
                {
                    logger.Warn("警告・障害一覧の処理でエラー", ex);
                }
                return retVal;
            }
            catch (InvalidOperationException ioe)
            {
                // Any InvalidOperationException in the try, including one from the first
                // CallWarnObstacle call, sets -6 and gives fault "01".
                remote.CallWarnObstacle(WarnObstacleJobType.EnvironmentCheck, -6, true);
                logger.Error("01", ioe);
                throw ErrorInfo.createFault("01", "DB保存先にアクセスできません。");
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }


        /// <summary>
        /// アーカイブ保存先の情報を取得する
        /// </summary>
        /// <param name="MAServerId">HTTPデータの場合 エージェントAPIにアクセスするためのサーバのエンドポイントID、DBデータの場合は null を設定</param>
        /// <returns>アーカイブ保存先の情報</returns>
        [WCFMethodAttribute("SS05")]
        public virtual ArchiveSavedDestinationInfo getArchiveSavedDestinationInfo(String MAServerId)
        {
            try
            {
                long all = 0, free = 0;
                AgentSetting setting = remote.Setting;
                // An empty archive path is raised as InvalidOperationException so that it takes
                // the same path as an unreadable folder: -7 is set and fault "01" is returned.
                if (String.IsNullOrEmpty(setting.Basic.Arc_Dir))
                {
                    throw new InvalidOperationException("アーカイブ保存先パス設定が空です");
                }
                PhysicalFileUtil.getDriveSpace(setting.Basic.Arc_Dir, ref free, ref all);
                remote.CallWarnObstacle(WarnObstacleJobType.EnvironmentCheck, -7, false);

                // The threshold flag comes from checkArcFree, applied to the free byte count.
                ArchiveSavedDestinationInfo retVal = new ArchiveSavedDestinationInfo() { ArchiveDataStorageCapacity = all, ArchiveDataStorageRemainingAmount = free, IsArchiveDataExceededThreshold = setting.checkArcFree(free) };

                try
                {
                    remote.CallWarnObstacle(WarnObstacleJobType.EnvironmentCheck, -5, retVal.IsArchiveDataExceededThreshold);
                }
                catch (Exception ex)
                {
                    logger.Warn("警告・障害一覧の処理でエラー", ex);
                }
                return retVal;
            }
            catch (InvalidOperationException ioe)
            {
                remote.CallWarnObstacle(WarnObstacleJobType.EnvironmentCheck, -7, true);
                logger.Error("01", ioe); 
                throw ErrorInfo.createFault("01", "アーカイブ保存先にアクセスできません。");
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }


        /// <summary>
        /// メール送信をテストする
        /// </summary>
        /// <param name="MAServerId">HTTPデータの場合 エージェントAPIにアクセスするためのサーバのエンドポイントID、DBデータの場合は null を設定</param>
        /// <param name="mail">テストに使用する送信設定</param>
        [WCFMethodAttribute("SS06")]
        public virtual void sendMailTest(String MAServerId, Common.Mail.MailSetting mail)
        {
            try
            {
                Common.Mail.SendMailUtil.send(mail, MessageUtil.createSubject("VVAULT AUDIT", null), "メール送信テストです。");
            }
            catch (FormatException)
            {
                throw ErrorInfo.createFault("01", "メールアドレスの形式が不正です。");
            }
            catch (System.Net.Mail.SmtpException se)
            {
                logger.Error("02", se);
                throw ErrorInfo.createFault("02", se);
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }
        #endregion

        #region パーティション テーブル・アーカイブ管理
        /// <summary>
        /// 指定したパーティション テーブルを復元する
        /// </summary>
        /// <param name="MAServerId">HTTPデータの場合 エージェントAPIにアクセスするためのサーバのエンドポイントID、DBデータの場合は null を設定</param>
        /// <param name="targets">表示セッションリストの項目と一致するデータテーブルリスト</param>
        [WCFMethodAttribute("SS10")]
        public virtual void setRestore(String MAServerId, List<EventLogTableBean> targets)
        {
            try
            {
                if (!remote.GetLicenseData().restore)
                {
                    throw ErrorInfo.createFault("10", "現在のライセンスではデータテーブルの復元を実行することができません。");
                }
                long require_size;
                BasicSetting bs = remote.Setting.Basic;
                // A table counts as already busy when its DataStatus is DuringRestore or Restored.
                // The dump path is the audit archive path built with true.
                int check = checkRestoreTables(targets, x => x.DataStatus == EventLogTableDataStatus.DuringRestore || x.DataStatus == EventLogTableDataStatus.Restored, x => bs.getAuditDmpFilePath(x, true), out require_size);
                // Result 0 continues, 1 gives "01", 2 gives "02", and both 3 and 4 give "03".
                switch (check)
                {
                    case 0:
                        logger.Debug("問題無し");
                        break;
                    case 1:
                        throw ErrorInfo.createFault("01", "すでに復元中のデータテーブルがあります。画面を更新してください。");
                    case 2:
                        throw ErrorInfo.createFault("02", "アーカイブが見つかりません。画面を更新してください。");
                    case 3:
                    case 4:
                        throw ErrorInfo.createFault("03", "空き容量が不足しています。");
                }
                using (AuditDBManager agent = new AuditDBManager())
                {
                    foreach (EventLogTableBean elTableInfo in targets)
                    {
                        // The status is written before the restore is dispatched, so getSareList,
                        // when it meets a missing table, finds DuringRestore and reports "02". If
                        // dispatch throws for one target, the earlier targets stay marked and
                        // dispatched.
                        agent.updateEventLogTableStatus(elTableInfo.table_type, elTableInfo.table_number, EventLogTableDataStatus.DuringRestore);
                        remote.TableCtrl(AppSrvRemoteObject.TableCtrlType.RestoreExec, elTableInfo);
                    }
                }
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        /// <summary>
        /// Monitoring counterpart of setRestore. It checks MonitoringDataStatus, uses the
        /// monitoring archive path, updates the monitoring status and dispatches RestoreExecAM.
        /// </summary>
        [WCFMethodAttribute("AM20")]
        public virtual void setRestoreAtAccessMonitoring(String MAServerId, List<EventLogTableBean> targets)
        {
            try
            {
                if (!remote.GetLicenseData().restore)
                {
                    throw ErrorInfo.createFault("10", "現在のライセンスではデータテーブルの復元を実行することができません。");
                }
                long require_size;
                BasicSetting bs = remote.Setting.Basic;
                // Busy means the monitoring status is DuringRestore or Restored; the audit status
                // is not looked at.
                int check = checkRestoreTables(targets, x => x.MonitoringDataStatus == EventLogTableDataStatus.DuringRestore || x.MonitoringDataStatus == EventLogTableDataStatus.Restored, x => bs.getMonitoringDmpFilePath(x), out require_size);
                switch (check)
                {
                    case 0:
                        logger.Debug("問題無し");
                        break;
                    case 1:
                        throw ErrorInfo.createFault("01", "すでに復元中のデータテーブルがあります。画面を更新してください。");
                    case 2:
                        throw ErrorInfo.createFault("02", "アーカイブが見つかりません。画面を更新してください。");
                    case 3:
                    case 4:
                        throw ErrorInfo.createFault("03", "空き容量が不足しています。");
                }
                using (AuditDBManager agent = new AuditDBManager())
                {
                    foreach (EventLogTableBean elTableInfo in targets)
                    {
                        agent.updateEventLogTableMonitoringStatus(elTableInfo, EventLogTableDataStatus.DuringRestore);
                        remote.TableCtrl(AppSrvRemoteObject.TableCtrlType.RestoreExecAM, elTableInfo);
                    }
                }
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        /// <summary>
        /// 復元を取り消す（操作による）
        /// </summary>
        /// <param name="MAServerId">HTTPデータの場合 エージェントAPIにアクセスするためのサーバのエンドポイントID、DBデータの場合は null を設定</param>
        [WCFMethodAttribute("SS11")]
        public virtual void cancelRestore(String MAServerId, String table_type, int table_number)
        {
            try
            {
                // Replaced by the database lookup below; the first object only keeps the variable
                // assigned.
                EventLogTableBean target = new EventLogTableBean();
                using (AuditDBManager agent = new AuditDBManager())
                {
                    //一応更新済みチェック
                    target = agent.getEventTable(table_type, table_number);
                    if (target.DataStatus == EventLogTableDataStatus.Restored)
                    {
                        throw ErrorInfo.createFault("01", "すでにデータテーブルの復元が完了しているため、キャンセルできませんでした。");
                    }
                    // Only the status change runs inside the transaction, which is committed
                    // before the manager is disposed.
                    agent.beginTransaction();
                    agent.updateEventLogTableStatus(table_type, table_number, EventLogTableDataStatus.Deleted);
                    agent.commitTransaction();
                }
                // Sent after the manager is disposed, using the table as read from the database,
                // not a client-built object.
                remote.TableCtrl(AppSrvRemoteObject.TableCtrlType.RestoreCancel, target);
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        /// <summary>
        /// Monitoring counterpart of cancelRestore: it checks and updates MonitoringDataStatus and
        /// dispatches RestoreCancelAM.
        /// </summary>
        [WCFMethodAttribute("AM21")]
        public virtual void cancelRestoreAtAccessMonitoring(String MAServerId, String table_type, int table_number)
        {
            try
            {
                EventLogTableBean target = new EventLogTableBean();
                using (AuditDBManager agent = new AuditDBManager())
                {
                    //一応更新済みチェック
                    target = agent.getEventTable(table_type, table_number);
                    if (target.MonitoringDataStatus == EventLogTableDataStatus.Restored)
                    {
                        throw ErrorInfo.createFault("01", "すでにデータテーブルの復元が完了しているため、キャンセルできませんでした。");
                    }
                    agent.beginTransaction();
                    agent.updateEventLogTableMonitoringStatus(target, EventLogTableDataStatus.Deleted);
                    agent.commitTransaction();
                }
                remote.TableCtrl(AppSrvRemoteObject.TableCtrlType.RestoreCancelAM, target);
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }



        /// <summary>
        /// Drops a restored table. The status is read in its own short manager scope, and only a
        /// Restored table is dropped.
        /// </summary>
        [WCFMethodAttribute("SS12")]
        public virtual void deleteRestoredTable(String MAServerId, String table_type, int table_number)
        {
            try
            {
                EventLogTableBean target = new EventLogTableBean();

                using (AuditDBManager agent = new AuditDBManager())
                {
                    target = agent.getEventTable(table_type, table_number);
                }

                // Restored leads to DropTable, DuringRestore gives "01", RestoreError or Deleted
                // give "02", and any other status, such as a table still in use, gives "03".
                switch (target.DataStatus)
                {
                    case EventLogTableDataStatus.Restored:
                        remote.TableCtrl(AppSrvRemoteObject.TableCtrlType.DropTable, target);
                        break;
                    case EventLogTableDataStatus.DuringRestore:
                        throw ErrorInfo.createFault("01", "このデータテーブルは現在復元中のため、削除することができません。");
                    case EventLogTableDataStatus.RestoreError:
                    case EventLogTableDataStatus.Deleted:
                        throw ErrorInfo.createFault("02", "このデータテーブルはすでに削除済みです。");
                    default:
                        throw ErrorInfo.createFault("03", "このデータテーブルは現在使用中です。");
                }
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }


        /// <summary>
        /// Monitoring counterpart of deleteRestoredTable. It uses MonitoringDataStatus to choose
        /// the case and dispatches DropTableAM.
        /// </summary>
        [WCFMethodAttribute("AM22")]
        public virtual void deleteRestoredTableAtAccessMonitoring(String MAServerId, String table_type, int table_number)
        {
            try
            {
                EventLogTableBean target = new EventLogTableBean();

                using (AuditDBManager agent = new AuditDBManager())
                {
                    target = agent.getEventTable(table_type, table_number);
                }

                switch (target.MonitoringDataStatus)
                {
                    case EventLogTableDataStatus.Restored:
                        remote.TableCtrl(AppSrvRemoteObject.TableCtrlType.DropTableAM, target);
                        break;
                    case EventLogTableDataStatus.DuringRestore:
                        throw ErrorInfo.createFault("01", "このデータテーブルは現在復元中のため、削除することができません。");
                    case EventLogTableDataStatus.RestoreError:
                    case EventLogTableDataStatus.Deleted:
                        throw ErrorInfo.createFault("02", "このデータテーブルはすでに削除済みです。");
                    default:
                        throw ErrorInfo.createFault("03", "このデータテーブルは現在使用中です。");
                }
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }



        /// <summary>
        /// Forces archive creation for the given audit tables after the license check and
        /// checkMakeArchive. Each target then gets one ForceArcExec request, in order.
        /// </summary>
        [WCFMethodAttribute("SS13")]
        public virtual void makeArchive(String MAServerId, List<EventLogTableBean> targets)
        {
            try
            {
                if (!remote.GetLicenseData().archive)
                {
                    throw ErrorInfo.createFault("10", "現在のライセンスではデータテーブルのアーカイブの作成を実行することができません。");
                }
                AgentSetting setting = remote.Setting;
                // The status getter reads DataStatus, and the path is the audit archive path built
                // with false.
                int check = checkMakeArchive(targets, x => x.DataStatus, x => setting.Basic.getAuditDmpFilePath(x, false));
                // 0 continues; 1, 2 and 3 map to faults "01", "02" and "03".
                switch (check)
                {
                    case 0:
                        logger.Debug("問題無し");
                        break;
                    case 1:
                        throw ErrorInfo.createFault("01", "アーカイブファイルがすでに存在しています。");
                    case 2:
                        throw ErrorInfo.createFault("02", "記録中のデータテーブルに対してアーカイブの作成を実行することはできません。");
                    case 3:
                        throw ErrorInfo.createFault("03", "このデータテーブルはDB上に存在しません。");
                }
                foreach (EventLogTableBean elTableInfo in targets)
                {
                    remote.TableCtrl(AppSrvRemoteObject.TableCtrlType.ForceArcExec, elTableInfo);
                }
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }



        /// <summary>
        /// Monitoring counterpart of makeArchive. It reads MonitoringDataStatus, uses the
        /// monitoring archive path and dispatches ForceArcExecAM.
        /// </summary>
        [WCFMethodAttribute("AM23")]
        public virtual void makeArchiveAtAccessMonitoring(String MAServerId, List<EventLogTableBean> targets)
        {
            try
            {
                if (!remote.GetLicenseData().archive)
                {
                    throw ErrorInfo.createFault("10", "現在のライセンスではデータテーブルのアーカイブの作成を実行することができません。");
                }
                AgentSetting setting = remote.Setting;
                int check = checkMakeArchive(targets, x => x.MonitoringDataStatus, x => setting.Basic.getMonitoringDmpFilePath(x));
                switch (check)
                {
                    case 0:
                        logger.Debug("問題無し");
                        break;
                    case 1:
                        throw ErrorInfo.createFault("01", "アーカイブファイルがすでに存在しています。");
                    case 2:
                        throw ErrorInfo.createFault("02", "記録中のデータテーブルに対してアーカイブの作成を実行することはできません。");
                    case 3:
                        throw ErrorInfo.createFault("03", "このデータテーブルはDB上に存在しません。");
                }
                foreach (EventLogTableBean elTableInfo in targets)
                {
                    remote.TableCtrl(AppSrvRemoteObject.TableCtrlType.ForceArcExecAM, elTableInfo);
                }
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        /// <summary>
        /// 指定したパーティション テーブルを復元する際、要件と合わない場合設定メッセージを検証する(指定した例外処理の判定を行う関数)
        /// </summary>
        /// <param name="targets">表示セッションリストの項目と一致するデータテーブルリスト</param>
        /// <param name="isEqual">EventLogTableBean.DataStatusに対して、指定した判定条件を行う</param>
        /// <param name="getDmpFilePath">EventLogTableBeanに対して、dmpファイル(圧縮されたデータ)パスを取得する</param>
        /// <param name="require_size"> dmpファイルから解凍して復元にかかる工程で必要となるサイズを返す</param>
        /// <returns>条件に合わないと各パターンを代弁した数値を返す</returns>
        private int checkRestoreTables(List<EventLogTableBean> targets, Func<EventLogTableBean, bool> isEqual, Func<EventLogTableBean, String> getDmpFilePath, out long require_size)
        {
            // Set first because early returns still have to assign the out parameter; after 1 or
            // 2, it stays 0.
            require_size = 0;
            long dbSpace = 0, requireSpace = 0;

            using (AuditDBManager agent = new AuditDBManager())
            {
                // Walks every active table, of any type, once. Space already claimed by restores
                // in progress is summed over all of them, not only the targets.
                foreach (EventLogTableBean active in agent.getAllActiveEventTable())
                {
                    if (active.DataStatus == EventLogTableDataStatus.DuringRestore)
                    {
                        dbSpace += active.data_size;
                    }
                    if (active.MonitoringDataStatus == EventLogTableDataStatus.DuringRestore)
                    {
                        dbSpace += active.monitor_data_size;
                    }
                    // Targets are matched by table type and number. A target that is not among the
                    // active tables is never checked and adds no size.
                    EventLogTableBean target = targets.Where(x => x.table_type.Equals(active.table_type) && x.table_number == active.table_number).FirstOrDefault();
                    if (target != null)
                    {
                        // The first busy target ends the check with 1, before any file or space
                        // test on later tables.
                        if (isEqual(active))
                        {
                            logger.DebugFormat("既に実行中：{0}, {1}", target.table_type, target.table_number);
                            return 1;
                        }
                        try
                        {
                            // OpenRead throws when the file is missing or cannot be read. The
                            // handle is closed at once, and a failure returns 2.
                            FileInfo fi = new FileInfo(getDmpFilePath(active));
                            using (fi.OpenRead()) { } //存在更新旨で使えないので。
                        }
                        catch (Exception ex)
                        {
                            logger.Warn("アーカイブファイルにアクセスできない：" + active.table_number, ex);
                            return 2;
                        }
                        // Each accepted target adds its data_size to the space needed.
                        requireSpace += active.data_size;
                    }
                }
            }

            long free = 0, all = 0;
            // Free space is measured on the drive holding DB_Data_Dir, where restored data goes.
            PhysicalFileUtil.getDriveSpace(remote.Setting.DB.DB_Data_Dir, ref free, ref all);

            require_size = dbSpace + requireSpace;
            // With 50 GB free, 20 GB of restores running and 40 GB of targets, 60 - 50 > 0 gives
            // 4. With nothing running, those 40 GB fit and the result is 0; targets of 60 GB with
            // nothing running give 3.
            if (require_size - free > 0L)
            {
                //復元中として計算から除外されることによる、特例の警告
                return dbSpace == 0 ? 3 : 4;
            }

            return 0;
        }


        /// <summary>
        /// Checks archive targets against the active share access tables, which are read once into
        /// a list before the loop.
        /// </summary>
        private int checkMakeArchive(List<EventLogTableBean> targets, Func<EventLogTableBean, EventLogTableDataStatus> getStat, Func<EventLogTableBean, String> getDmpFilePath)
        {
            using (AuditDBManager agent = new AuditDBManager())
            {
                List<EventLogTableBean> activeList = agent.getAllActiveEventTable(typeof(ShareContentAccess).FullName); //数少ないからキャッシュ
                foreach (EventLogTableBean eltb in targets)
                {
                    EventLogTableBean target = activeList.Where(x => x.table_type.Equals(eltb.table_type) && x.table_number == eltb.table_number).FirstOrDefault();
                    if (target == null)
                    {
                        // A target that is not among the active tables throws ArgumentException
                        // with its table name, and the caller's catch-all reports it as "00".
                        throw new ArgumentException("存在しないログテーブル:" + eltb.getTableName());
                    }
                    EventLogTableDataStatus stat = getStat(target);
                    // A target whose status, read through getStat, is RestoreError or Deleted ends
                    // the check with 3.
                    if (stat == EventLogTableDataStatus.RestoreError || stat == EventLogTableDataStatus.Deleted)
                    {
                        return 3;
                    }
                }
            }
            return 0;
        }


        /// <summary>
        /// データ件数ログを取得する
        /// </summary>
        /// <param name="MAServerId">HTTPデータの場合 エージェントAPIにアクセスするためのサーバのエンドポイントID、DBデータの場合は null を設定</param>
        /// <param name="date">指定日</param>
        [WCFMethodAttribute("SS20")]
        public virtual DataCountLogBean getDataCountLog(String MAServerId, DateTime date)
        {
            try
            {
                DataCountLogBean retVal = null;
                using (AuditDBManager agent = new AuditDBManager())
                {
                    // Returns the data count log of the share access table type for one date,
                    // converted by DataCountLogBean.convYMD.
                    retVal = agent.getDataCountLog(typeof(ShareContentAccess).FullName, DataCountLogBean.convYMD(date));
                }
                return retVal;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }
        #endregion

        #region エージェント処理実行管理
        /// <summary>
        /// 指定された設定ドメイン名を取得する
        /// </summary>
        /// <param name="MAServerId">HTTPデータの場合 エージェントAPIにアクセスするためのサーバのエンドポイントID、DBデータの場合は null を設定</param>
        [WCFMethodAttribute("SS30")]
        public virtual String getDomainName(String MAServerId)
        {
            try
            {                
                return "";
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        /// <summary>
        /// 指定したエージェントが所属しているドメイン内情報を取得する
        /// </summary>
        [WCFMethodAttribute("SS31")]
        public virtual bool isBelongToDomain(String MAServerId)
        {
            try
            {
                return true;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }


        [WCFMethodAttribute("SS32")]
        public virtual void conectDomainTest(String MAServerId, DomainSetting domainSetting)
        {
        }

        /// <summary>
        /// 共有フォルダの操作に対し,監視プロセスが監査を実施できない場合が発生しているという報告があったので,
        /// 監視プロセスを再起動する(SC-04037)
        /// </summary>
        [WCFMethodAttribute("SS33")]
        public virtual void RestartEventSurveillantMonitor(String MAServerId)
        {
            try
            {
                // Asks the remote side to restart the event monitoring process.
                remote.RestartEventSurveillantMonitor();
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }
        #endregion


        [WCFMethodAttribute("SS34")]
        public virtual bool ExistsTmpDirFiles(String MAServerId, String path)
        {
            try
            {
                // True when the folder directly holds at least one .csv file; subfolders are not
                // searched, and a missing folder throws and ends as "00".
                return Directory.GetFiles(path, "*.csv").Length != 0;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }
        
        /// <summary>
        /// Checks the CSV output folder and reports only through warning entries -14 and -13, as
        /// getArchiveSavedDestinationInfo does with -7 and -5. Nothing is returned on success.
        /// </summary>
        [WCFMethodAttribute("SS35")]
        public virtual void checkCSVOutputSavedDestination(String MAServerId)
        {
            try
            {
                long all = 0, free = 0;
                AgentSetting setting = remote.Setting;
                if (String.IsNullOrEmpty(setting.Basic.CSVOutputPath))
                {
                    // An empty path sets -14 through the catch below and gives fault "01".
                    throw new InvalidOperationException("CSV出力先パス設定が空です");
                }
                PhysicalFileUtil.getDriveSpace(setting.Basic.CSVOutputPath, ref free, ref all);
                remote.CallWarnObstacle(WarnObstacleJobType.EnvironmentCheck, -14, false);
               
                try
                {
                    // The threshold result from checkCSVFree goes to entry -13, and a failure here
                    // is only logged as a warning.
                    remote.CallWarnObstacle(WarnObstacleJobType.EnvironmentCheck, -13, setting.checkCSVFree(free));
                }
                catch (Exception ex)
                {
                    logger.Warn("警告・障害一覧の処理でエラー", ex);
                }
            }
            catch (InvalidOperationException ioe)
            {
                remote.CallWarnObstacle(WarnObstacleJobType.EnvironmentCheck, -14, true);
                logger.Error("01", ioe);
                throw ErrorInfo.createFault("01", "CSV出力先にアクセスできません。");
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        [WCFMethodAttribute("SS36")]
        public virtual void controlCSVOutput(String MAServerId, int command)
        {
            try
            {
                // Command 1 starts CSV output and 2 cancels it; any other value does nothing.
                if (command == 1)
                {
                    remote.ControlCSVOutput(AppSrvRemoteObject.ControlCSVOutputCommand.RUN);
                }
                else if (command == 2)
                {
                    remote.ControlCSVOutput(AppSrvRemoteObject.ControlCSVOutputCommand.CANCEL);
                }
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        [WCFMethodAttribute("SS37")]
        public virtual bool GetTmpDirCompressed(string MAServerId)
        {
            try
            {
                // Reports whether the temp folder currently carries the file system compression
                // attribute.
                return FileSystemCompression.Create(remote.Setting.Basic.Tmp_Dir).Compressed;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        [WCFMethodAttribute("SS38")]
        public virtual void CompressTmpDir(string MAServerId, bool compressed)
        {
            try
            {
                // Sets or clears compression on the folder itself only (TargetOnly). A false
                // result throws "01" when setting and "02" when clearing.
                if (!FileSystemCompression.Create(remote.Setting.Basic.Tmp_Dir).Compress(compressed, CompressOption.TargetOnly))
                {
                    if (compressed)
                        throw ErrorInfo.createFault("01", "一時ファイル保存先の圧縮属性を設定できません。");
                    else
                        throw ErrorInfo.createFault("02", "一時ファイル保存先の圧縮属性を解除できません。");
                }
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        public static void Init()
        {
            // Clears the shared abort flag; Abort sets it.
            _isAbort = false;
        }

        public static void Abort()
        {
            _isAbort = true;
        }

        #region 警告・障害一覧
        [WCFMethodAttribute("WO01")]
        public virtual List<WarnObstacleBean> getWarnObstacleList(String MAServerId, Boolean is_desc_of_occurr_date)
        {
            try
            {
                using (AuditDBManager agent = new AuditDBManager())
                {
                    // Returns the current warning/obstacle entries, with the flag choosing
                    // descending order by occurrence date.
                    return agent.getWarnObstacleList(is_desc_of_occurr_date);
                }
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        [WCFMethodAttribute("WO11")]
        public virtual List<WarnObstacleLogBean> getWarnObstacleLogList(String MAServerId, Boolean is_desc_of_solved_date)
        {
            try
            {
                using (AuditDBManager agent = new AuditDBManager())
                {
                    // Returns resolved entries, with the flag choosing descending order by solved
                    // date.
                    return agent.getWarnObstacleLogList(is_desc_of_solved_date);
                }
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        [WCFMethodAttribute("WO12")]
        public virtual void deleteWarnObstacleLog(String MAServerId, Int64 id)
        {
            try
            {
                using (AuditDBManager agent = new AuditDBManager())
                {
                    // Deletes one resolved entry by its id.
                    agent.deleteWarnObstacleLog(id);
                }
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        [WCFMethodAttribute("WO13")]
        public virtual void deleteAllWarnObstacleLog(String MAServerId)
        {
            try
            {
                using (AuditDBManager agent = new AuditDBManager())
                {
                    // Deletes every resolved entry in one call.
                    agent.deleteAllWarnObstacleLog();
                }
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }
        #endregion

        #region 攻撃検知

        [WCFMethodAttribute("AD01")]
        public virtual AttackDetectionSettingBean getAttackDetectionSetting(String MAServerId)
        {
            try
            {
                // Returns the result of copyObj on the current attack detection setting, cast back
                // to its type.
                return (AttackDetectionSettingBean)remote.Setting.AttackDetectionSettingBean.copyObj();
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        [WCFMethodAttribute("AD02")]
        public virtual void setAttackDetectionSetting(String MAServerId, AttackDetectionSettingBean settingBean)
        {
            try
            {
                // The new bean is placed into the setting read from remote, wrapped in a
                // ServiceSetting and stored through UpdateSetting. Unlike setAgentSetting, no
                // license or folder checks run here.
                AgentSetting setting = remote.Setting;
                setting.AttackDetectionSettingBean = settingBean;
                ServiceSetting serSetting = new ServiceSetting(setting);
                remote.UpdateSetting(serSetting);
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        [WCFMethodAttribute("AD03")]
        public virtual AttackDetectionList getAttackDetectionOccurring(String MAServerId, int page, int limit)
        {
            try
            {
                // License gate shared by all attack detection reads and writes below, except the
                // settings, the log clear and the defaults.
                if (!remote.GetLicenseData().access_monitoring)
                {
                    throw ErrorInfo.createFault("01", "現在のライセンスでは攻撃検知機能を使用することはできません。");
                }
                AttackDetectionList result = new AttackDetectionList();
                using (AuditDBManager agent = new AuditDBManager())
                {
                    // Page numbers start at 1, so page 3 with limit 20 reads from offset 40.
                    result.list = agent.getAttackDetectionOccurAll(limit, (page - 1) * limit).ToArray();
                    // The full count is narrowed to int for the reply.
                    result.total_count = (int)agent.getAttackDetectionOccurCount();
                }
                return result;
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        [WCFMethodAttribute("AD04")]
        public virtual AttackDetectionList getAttackDetectionLog(String MAServerId, int page, int limit)
        {
            try
            {
                if (!remote.GetLicenseData().access_monitoring)
                {
                    throw ErrorInfo.createFault("01", "現在のライセンスでは攻撃検知機能を使用することはできません。");
                }
                AttackDetectionList result = new AttackDetectionList();
                using (AuditDBManager agent = new AuditDBManager())
                {
                    result.list = agent.getAttackDetectionLogAll(limit, (page - 1) * limit).ToArray();
                    // The log count is queried with argument 0.
                    result.total_count = (int)agent.getAttackDetectionLogCount(0);
                }
                return result;
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        [WCFMethodAttribute("AD05")]
        public virtual void clearAttackDetectionLog(String MAServerId)
        {
            try
            {
                using (AuditDBManager agent = new AuditDBManager())
                {
                    // Clears the attack detection log; no license check comes first.
                    agent.clearAttackDetectionLog();
                }
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        [WCFMethodAttribute("AD06")]
        public virtual AttackDetectionDetailsBean[] getAttackDetectionOccurringDetails(String MAServerId, string detect_id, int page, int limit)
        {
            try
            {
                if (!remote.GetLicenseData().access_monitoring)
                {
                    throw ErrorInfo.createFault("01", "現在のライセンスでは攻撃検知機能を使用することはできません。");
                }
                using (AuditDBManager agent = new AuditDBManager())
                {
                    // Details of one detection, paged the same way as the lists: offset (page - 1)
                    // * limit.
                    return agent.getAttackDetectionDetailAll(detect_id, limit, (page - 1) * limit).ToArray();
                }
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        [WCFMethodAttribute("AD07")]
        public virtual AttackDetectionDetailsBean[] getAttackDetectionLogDetails(String MAServerId, string detect_id, int page, int limit)
        {
            try
            {
                if (!remote.GetLicenseData().access_monitoring)
                {
                    throw ErrorInfo.createFault("01", "現在のライセンスでは攻撃検知機能を使用することはできません。");
                }
                using (AuditDBManager agent = new AuditDBManager())
                {
                    // Same as getAttackDetectionOccurringDetails, but read from the log side.
                    return agent.getAttackDetectionDetailLogAll(detect_id, limit, (page - 1) * limit).ToArray();
                }
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        /// <summary>
        /// Exports occurring detections (request.code 1) or logged detections (any other code) as a
        /// CSV file that is streamed back to the caller.
        /// </summary>
        [WCFMethodAttribute("AD08")]
        public virtual FileData getAttackDetectionCSV(AttackDetectionCSVRequest request)
        {
            try
            {
                if (!remote.GetLicenseData().access_monitoring)
                {
                    throw ErrorInfo.createFault("02", "現在のライセンスでは攻撃検知機能を使用することはできません。");
                }
                AgentSetting agentSetting = remote.Setting;
                AttackDetectionSettingBean asetting = agentSetting.AttackDetectionSettingBean;
                // The temp file sits in Tmp_Dir under a random name.
                String tmpCsv = Path.Combine(agentSetting.Basic.Tmp_Dir, Path.GetRandomFileName() + ".tmpCsv");
                using (CSVWriter writer = new CSVWriter(tmpCsv))
                {
                    using (AuditDBManager agent = new AuditDBManager())
                    {
                        List<String> header = new List<String>();
                        // The first column packs account, source, block time and status into one
                        // cell with line breaks; there are seven columns in all.
                        header.Add("アカウントID\n接続元\nブロック日時\nステータス");
                        header.Add("ステータス");
                        header.Add("検知日時");
                        header.Add("検出範囲");
                        header.Add("検出件数\n（読み込み）");
                        header.Add("検出件数\n（書き込み）");
                        header.Add("検出件数\n（削除）");
                        writer.writeRow(header);

                        List<AttackDetectionBean> results = null;
                        // Pages of 100 starting at 0 here, so the offsets are 0, 100, 200 and so
                        // on.
                        int limit = 100;
                        int page = 0;
                        do
                        {
                            results = request.code == 1 ? agent.getAttackDetectionOccurAll(limit, page * limit) : agent.getAttackDetectionLogAll(limit, page * limit);
                            foreach (var item in results)
                            {
                                // The header cell repeats the four values named in the first
                                // column heading, one per line.
                                String headerStr = String.Format("{0}\n{1}\n{2}\n{3}", item.account_id, item.address, item.block_date, item.block_status.DisplayName());
                                // Details of each detection come from the same side, occurring or
                                // log, as the detection itself.
                                List<AttackDetectionDetailsBean> details = request.code == 1 ? agent.getAttackDetectionDetailAll(item.detect_id, 0, 0) : agent.getAttackDetectionDetailLogAll(item.detect_id, 0, 0);
                                // A detection without details still gets one row: its header cell
                                // and a not-found note with its id.
                                if (details.Count == 0)
                                {
                                    List<String> dr = new List<String>();
                                    dr.Add(headerStr);
                                    dr.Add("詳細レコードが見つかりません:" + item.detect_id);
                                    writer.writeRow(dr);
                                }
                                else
                                {
                                    foreach (var ditem in details)
                                    {
                                        List<String> dr = new List<String>();
                                        dr.Add(headerStr);
                                        dr.Add(ditem.block_status.DisplayName());
                                        dr.Add(MessageUtil.toDateTimeStr(ditem.detect_date));
                                        dr.Add(MessageUtil.toDateTimeTermStr(ditem.detect_range_from, ditem.detect_range_to));
                                        dr.Add(ditem.read_num.ToString());
                                        dr.Add(ditem.write_num.ToString());
                                        dr.Add(ditem.delete_num.ToString());
                                        writer.writeRow(dr);
                                        // Only the first detail row of a detection carries the
                                        // header cell; later rows leave that cell empty.
                                        headerStr = "";
                                    }
                                }
                            }
                            // The loop goes on while a page comes back full. 250 detections are
                            // read as 100, 100 and 50, then it stops; exactly 200 need a third
                            // query that returns 0 rows.
                            page++;
                        } while (results.Count() == limit);
                    }
                }

                // Opened after the writer is disposed. DeleteOnClose removes the temp file when
                // the stream is closed, and FileShare.None keeps others from opening it in the
                // meantime.
                FileData result = new FileData() { data = new FileStream(tmpCsv, FileMode.Open, FileAccess.Read, FileShare.None, 1024 * 100, FileOptions.DeleteOnClose) };
                result.length = result.data.Length;
                return result;
            }
            catch (CsvIOException e)
            {
                // A CsvIOException from writing becomes "01".
                logger.Error("01", e);
                throw ErrorInfo.createFault("01", "エージェントサービス上でのCSVファイルの生成に失敗しました。");
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        [WCFMethodAttribute("AD09")]
        public virtual AttackDetectionSettingBean getAttackDetectionDefaultSetting(String MAServerId)
        {
            // Returns a new settings bean, so the defaults are whatever its constructor sets.
            return new AttackDetectionSettingBean();
        }

        /// <summary>
        /// Blocks an attacking source. It checks that the detection exists, replaces its firewall
        /// rule, then records Block with the current time in the occurring or log table, all inside
        /// one transaction.
        /// </summary>
        [WCFMethodAttribute("AD10")]
        public virtual void setAttackBlock(String MAServerId, AttackDetectionBean target)
        {
            try
            {
                if (!remote.GetLicenseData().access_monitoring)
                {
                    throw ErrorInfo.createFault("01", "現在のライセンスでは攻撃検知機能を使用することはできません。");
                }
                using (AuditDBManager agent = new AuditDBManager())
                {
                    agent.beginTransaction();
                    AttackDetectionStatus stat = agent.getAttackDetectionStatus(target.detect_id);
                    // None means the detect id is in neither table, which gives fault "02".
                    if (stat == AttackDetectionStatus.None)
                    {
                        throw ErrorInfo.createFault("02", String.Format("該当する攻撃検知が見つかりません。{0} {1}", target.account_id, target.address));
                    }
                    AttackDetectionFirewall firewall = new AttackDetectionFirewall();
                    // A target the firewall will not add, a local host per the message, gives "03"
                    // before the firewall is touched.
                    if (!firewall.CanAdd(target))
                    {
                        throw ErrorInfo.createFault("03", String.Format("ローカルホストはブロックできません。{0} {1}", target.account_id, target.address));
                    }
                    // Remove comes first so that any rule already present for the target is
                    // cleared before the new one is added.
                    firewall.Remove(target);
                    firewall.Add(target);
                    try
                    {
                        switch (stat)
                        {
                            // The status from getAttackDetectionStatus decides which table gets
                            // the Block status and time.
                            case AttackDetectionStatus.Occur:
                                agent.updateAttackDetectonOccurBlockStatus(target, AttackDetectionBlockStatus.Block, DateTime.Now);
                                break;
                            case AttackDetectionStatus.Log:
                                agent.updateAttackDetectonLogBlockStatus(target, AttackDetectionBlockStatus.Block, DateTime.Now);
                                break;

                        }
                        agent.commitTransaction();
                    }
                    catch (Exception)
                    {
                        // If the status update or the commit throws, the firewall rule is removed
                        // again so that the firewall does not block a source the database does not
                        // show as blocked.
                        firewall.Remove(target);
                        throw;
                    }
                }
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        /// <summary>
        /// Unblocks a source. It sets status Wait with no block date in the matching table, removes
        /// the firewall rule, then commits, and returns ret, an empty string.
        /// </summary>
        [WCFMethodAttribute("AD11")]
        public virtual string cancelAttackBlock(String MAServerId, AttackDetectionBean target)
        {
            string ret = "";
            try
            {
                if (!remote.GetLicenseData().access_monitoring)
                {
                    throw ErrorInfo.createFault("01", "現在のライセンスでは攻撃検知機能を使用することはできません。");
                }
                using (AuditDBManager agent = new AuditDBManager())
                {
                    agent.beginTransaction();
                    AttackDetectionStatus stat = agent.getAttackDetectionStatus(target.detect_id);
                    if (stat == AttackDetectionStatus.None)
                    {
                        throw ErrorInfo.createFault("02", String.Format("該当する攻撃検知が見つかりません。{0} {1}", target.account_id, target.address));
                    }
                    switch (stat)
                    {
                        case AttackDetectionStatus.Occur:
                            agent.updateAttackDetectonOccurBlockStatus(target, AttackDetectionBlockStatus.Wait, null);
                            break;
                        case AttackDetectionStatus.Log:
                            agent.updateAttackDetectonLogBlockStatus(target, AttackDetectionBlockStatus.Wait, null);
                            break;

                    }
                    AttackDetectionFirewall firewall = new AttackDetectionFirewall();
                    // The firewall rule is removed before the commit, so if the commit throws, the
                    // rule is already gone.
                    firewall.Remove(target);
                    agent.commitTransaction();
                }
                return ret;
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }

        [WCFMethodAttribute("AD12")]
        public virtual AttackDetectionNotBlockBean[] getAttackDetectionNotBlockList(String MAServerId)
        {
            try
            {
                if (!remote.GetLicenseData().access_monitoring)
                {
                    throw ErrorInfo.createFault("01", "現在のライセンスでは攻撃検知機能を使用することはできません。");
                }
                using (AuditDBManager agent = new AuditDBManager())
                {
                    // Returns the entries kept out of blocking, as an array.
                    return agent.getAttackDetectionNotBlockAll().ToArray();
                }
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }

        }

        /// <summary>
        /// Replaces the whole list in one transaction: every entry is deleted, then each item is
        /// added. An empty sequence leaves the list empty.
        /// </summary>
        [WCFMethodAttribute("AD13")]
        public virtual void saveAttackDetectionNotBlockList(String MAServerId, IEnumerable<AttackDetectionNotBlockBean> items)
        {
            try
            {
                if (!remote.GetLicenseData().access_monitoring)
                {
                    throw ErrorInfo.createFault("01", "現在のライセンスでは攻撃検知機能を使用することはできません。");
                }
                
                using (AuditDBManager agent = new AuditDBManager())
                {
                    agent.beginTransaction();
                    agent.deleteAttackDetectionNotBlockAll();
                    foreach (var item in items)
                    {
                        agent.addRecord(item);
                    }
                    agent.commitTransaction();
                }
            }
            catch (FaultException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error("00", e);
                throw ErrorInfo.createFault("00", e);
            }
        }
       
        #endregion
    }
}
