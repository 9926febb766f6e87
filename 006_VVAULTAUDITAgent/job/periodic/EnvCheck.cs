/*
 * Runs on a timer and re-checks the host's audit settings and storage, keeping this job's warnings
 * current through one WarnObstacleManager per pass. Each exec pass checks the Windows file-share
 * and logon audit policies, the Security event log's size and overflow mode, free space on the DB,
 * archive, CSV and temp drives, and whether mail settings are complete. A failing check adds its
 * warning and a passing check deletes it. The pass then copies the agent config file to a backup
 * folder beside the DB data directory and calls sendMail once at the end. A
 * FailDBControleException escaping the pass sends one DB-directory mail, guarded by a static flag
 * that later passes clear again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Reflection;

namespace AgentService.job.periodic
{
    using Common;
    using Common.license;
    using Bravolia.Audit;
    using Bravolia.Audit.DB;
    using Bravolia.Audit.Message;

    /// <summary>
    /// 環境チェック状況を定期的にチェックします。
    /// </summary>
    class EnvCheck : Common.TimerBase
    {
        /// <summary>
        /// Set true only after the DB-directory mail in the FailDBControleException handler has
        /// been sent, so that mail goes out once; most branches of exec reset it to false, which
        /// re-arms the mail for the next such failure.
        /// </summary>
        private static bool IsSendDBDirNotFoundMail = false;

        /// <summary>
        /// Used only as the "1GB" text attached to the event-log size warning; the size check
        /// itself passes its own byte threshold.
        /// </summary>
        public const long SIZE_EventLog_GB = 1;

        ////////////////////////////////////////////////////////////
        // 静的メンバ

        private static ILogger logger = LogManager.GetLogger();

        /// <summary>
        /// Single shared instance, created on the first getInstance call.
        /// </summary>
        private static EnvCheck instance = null;

        ////////////////////////////////////////////////////////////
        // コンストラクタ関連

        private EnvCheck()
        {

        }

        /// <summary>
        /// Returns the shared instance, constructing it on first use.
        /// </summary>
        public static EnvCheck getInstance()
        {
            if (instance == null)
                instance = new EnvCheck();

            return instance;
        }

        public void Start()
        {
            // 設定を取得しておく
            AgentSetting setting = SettingManager.getInstance().getSetting<AgentSetting>();

            // The first run is delayed by one full interval; e.g. an interval of 60 puts the first
            // check an hour from now.
            DateTime currentDate = DateTime.Now.AddMinutes(setting.EnvCheck_Exec_Interval_M);
            // TimeSpan(days, hours, minutes, seconds), so the setting is read as minutes after the
            // int cast.
            TimeSpan interval = new TimeSpan(0, 0, (int)setting.EnvCheck_Exec_Interval_M, 0); // 指定した間隔で定期実行
            logger.Info("EnvCheck Start:" + currentDate.ToString("o"));

            // Hands the first-run time and the repeat interval to the base timer, which calls
            // exec.
            base.Start(currentDate, interval);
        }

        /// <summary>
        /// 環境チェックを実行します。
        /// </summary>
        /// <param name="state">ステート</param>
        protected override void exec(object state)
        {
            // Each check below has its own try, so one failing check does not stop the rest; only
            // exceptions from outside those blocks, such as from the manager constructors or from
            // warnMng calls inside the inner catches, reach the outer handlers.
            try
            {
                // Collects every add and delete for this job type during the pass; sendMail is
                // called on it once, after all checks.
                WarnObstacleManager warnMng = new WarnObstacleManager(AgentConstant.JobType_EnvCheck);
                AuditPolicyManager auditMng = new AuditPolicyManager();
                
                // 監査設定（ファイル共有）
                try
                {
                    // For file sharing only BOTH (success and failure auditing) counts as correct;
                    // SUCCESS alone or no auditing raises the warning.
                    if (auditMng.readAuditPolicy(AuditPolicyManager.Audit_DetailedFile_Share).Equals(AuditPolicyManager.AuditEvent.BOTH))
                    {
                        // 正常となった場合、解消データを登録
                        warnMng.delete(AgentConstant.WarnObs_AuditSetting_FileShare, "");
                        IsSendDBDirNotFoundMail = false;
                    }
                    else
                    {
                        // 警告登録
                        warnMng.add(AgentConstant.WarnObs_AuditSetting_FileShare);
                        IsSendDBDirNotFoundMail = false;
                    }
                }
                catch (Exception ex)
                {
                    // A policy that cannot be read is treated like a wrong setting, so the warning
                    // stays raised.
                    logger.Error("監査設定（ファイル共有）の取得に失敗しました。", ex);
                    warnMng.add(AgentConstant.WarnObs_AuditSetting_FileShare);
                }

                // 監査設定（Windows ログイン）
                try
                {
                    AuditPolicyManager.AuditEvent logonState = auditMng.readAuditPolicy(AuditPolicyManager.Audit_Logon_Logon);
                    // Logon auditing passes with success auditing alone, unlike file sharing,
                    // which needs both.
                    if (logonState.Equals(AuditPolicyManager.AuditEvent.SUCCESS) || logonState.Equals(AuditPolicyManager.AuditEvent.BOTH))
                    {
                        // 正常となった場合、解消データを登録
                        warnMng.delete(AgentConstant.WarnObs_AuditSetting_Logon, "");
                        IsSendDBDirNotFoundMail = false;
                    }
                    else
                    {
                        // 警告登録
                        warnMng.add(AgentConstant.WarnObs_AuditSetting_Logon);
                        IsSendDBDirNotFoundMail = false;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("監査設定（Windowsログイン）の取得に失敗しました。", ex);
                    warnMng.add(AgentConstant.WarnObs_AuditSetting_Logon);
                }

                // イベントログ設定(Security)サイズ
                try
                {
                    // The byte threshold is 1024^3 = 1,073,741,824 bytes, i.e. 1 GB; true clears
                    // the warning.
                    if (WindowsAuditChecker.isLogSizeLarge("Security", (long)System.Math.Pow(1024, 3)))
                    {
                        // 正常となった場合、解消データを登録
                        warnMng.delete(AgentConstant.WarnObs_AuditSetting_LogFileSize, "");
                        IsSendDBDirNotFoundMail = false;
                    }
                    else
                    {
                        // 警告登録
                        warnMng.add(AgentConstant.WarnObs_AuditSetting_LogFileSize, "", SIZE_EventLog_GB.ToString() + "GB");
                        IsSendDBDirNotFoundMail = false;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("イベントログ設定(サイズ)の取得に失敗しました。", ex);
                    // When the size cannot be read, the same size warning is raised with the "1GB"
                    // detail.
                    warnMng.add(AgentConstant.WarnObs_AuditSetting_LogFileSize, "", SIZE_EventLog_GB.ToString() + "GB");
                }

                // イベントログ設定(Security)上書き
                try
                {
                    // Reversed compared with the checks above: Retain mode raises the warning, and
                    // any other overflow mode clears it.
                    if (WindowsAuditChecker.equalsLogOverflow("Security", EventLogMode.Retain))
                    {
                        // 警告登録
                        warnMng.add(AgentConstant.WarnObs_AuditSetting_Overwrite);
                        IsSendDBDirNotFoundMail = false;
                    }
                    else
                    {
                        // 正常となった場合、解消データを登録
                        warnMng.delete(AgentConstant.WarnObs_AuditSetting_Overwrite, "");
                        IsSendDBDirNotFoundMail = false;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("イベントログ設定(上書き種別)の取得に失敗しました。", ex);
                    warnMng.add(AgentConstant.WarnObs_AuditSetting_Overwrite);
                }

                // Settings are read again here and used by every drive and mail check below.
                AgentSetting setting = SettingManager.getInstance().getSetting<AgentSetting>();
                // Shared by all drive checks; each check zeroes them first so values from the
                // previous drive cannot carry over.
                long totalBytes = 0; //総容量
                long freeBytes = 0; //空き容量

                // DB領域
                try
                {
                    totalBytes = 0; //総容量
                    freeBytes = 0; //空き容量
                    // If the directory cannot be reached this throws, the catch raises the
                    // not-found warning, and the drive-space warning is left as it was.
                    Common.PhysicalFileUtil.getDriveSpace(setting.DB.DB_Data_Dir, ref freeBytes, ref totalBytes);
                    // Reaching here means the directory answered, so its not-found warning is
                    // cleared before free space is judged.
                    warnMng.delete(AgentConstant.WarnObs_DBDir_NotFound, "");
                    IsSendDBDirNotFoundMail = false;

                    // A true result leads to the low-space warning; false clears it.
                    if (setting.checkDBDataFree(freeBytes))
                    {
                        warnMng.add(AgentConstant.WarnObs_AuditDB_DriveSpace);
                    }
                    else
                    {
                        // 正常となった場合、解消データを登録
                        warnMng.delete(AgentConstant.WarnObs_AuditDB_DriveSpace, "");
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("DB格納ドライブの空きの取得に失敗しました。", ex);
                    // Only the not-found warning is raised here; the drive-space warning is
                    // neither added nor deleted on this path.
                    warnMng.add(AgentConstant.WarnObs_DBDir_NotFound);
                }

                // The archive drive is checked only while archive maintenance is on; when it is
                // off, both archive warnings are cleared so none are left from earlier passes.
                if (setting.Basic.Arc_Maintenance_Exec)
                {
                    try
                    {
                        totalBytes = 0; //総容量
                        freeBytes = 0; //空き容量
                        // Connects to the share with its NAS user name and password before
                        // measuring, so a network path can be read.
                        FSSecurityUtil.driveConnect(setting.Basic.Arc_Dir, setting.Basic.Arc_Dir_NasUserName, setting.Basic.Arc_Dir_NasPassword);
                        Common.PhysicalFileUtil.getDriveSpace(setting.Basic.Arc_Dir, ref freeBytes, ref totalBytes);
                        warnMng.delete(AgentConstant.WarnObs_ArcDir_NotFound, "");
                        IsSendDBDirNotFoundMail = false;

                        if (setting.checkArcFree(freeBytes))
                        {
                            warnMng.add(AgentConstant.WarnObs_AuditArc_DriveSpace);
                        }
                        else
                        {
                            // 正常となった場合、解消データを登録
                            warnMng.delete(AgentConstant.WarnObs_AuditArc_DriveSpace, "");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error("アーカイブ格納ドライブの空きの取得に失敗しました。", ex);
                        warnMng.add(AgentConstant.WarnObs_ArcDir_NotFound);
                    }
                }
                else
                {
                    // Archive maintenance is off, so stale archive warnings are removed.
                    warnMng.delete(AgentConstant.WarnObs_AuditArc_DriveSpace,"");
                    warnMng.delete(AgentConstant.WarnObs_ArcDir_NotFound,"");
                    IsSendDBDirNotFoundMail = false;
                }

                // The CSV output drive follows the same pattern, and only while automatic CSV
                // output is on.
                if (setting.Basic.IsAutoCSVOutput)
                {
                    // CSV
                    try
                    {
                        totalBytes = 0; //総容量
                        freeBytes = 0; //空き容量
                        // Connects to the CSV share with its own NAS credentials before measuring.
                        FSSecurityUtil.driveConnect(setting.Basic.CSVOutputPath, setting.Basic.CSVOutputNasUserName, setting.Basic.CSVOutputNasPassword);
                        Common.PhysicalFileUtil.getDriveSpace(setting.Basic.CSVOutputPath, ref freeBytes, ref totalBytes);
                        warnMng.delete(AgentConstant.WarnObs_CSVDir_NotFound, "");
                        IsSendDBDirNotFoundMail = false;

                        if (setting.checkCSVFree(freeBytes))
                        {
                            warnMng.add(AgentConstant.WarnObs_AuditCSV_DriveSpace);
                        }
                        else
                        {
                            // 正常となった場合、解消データを登録
                            warnMng.delete(AgentConstant.WarnObs_AuditCSV_DriveSpace, "");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error("CSV出力先ドライブの空きの取得に失敗しました。", ex);
                        warnMng.add(AgentConstant.WarnObs_CSVDir_NotFound);
                    }
                }
                else
                {
                    // Automatic CSV output is off, so stale CSV warnings are removed.
                    warnMng.delete(AgentConstant.WarnObs_AuditCSV_DriveSpace, "");
                    warnMng.delete(AgentConstant.WarnObs_CSVDir_NotFound, "");
                    IsSendDBDirNotFoundMail = false;
                }

                // 一時ファイル
                try
                {
                    totalBytes = 0; //総容量
                    freeBytes = 0; //空き容量
                    // The temp directory is always checked, with no drive connect, like the DB
                    // directory.
                    Common.PhysicalFileUtil.getDriveSpace(setting.Basic.Tmp_Dir, ref freeBytes, ref totalBytes);
                    warnMng.delete(AgentConstant.WarnObs_TmpDir_NotFound, "");
                    IsSendDBDirNotFoundMail = false;

                    if (setting.checkTmpFree(freeBytes))
                    {
                        warnMng.add(AgentConstant.WarnObs_AuditTmp_DriveSpace);
                    }
                    else
                    {
                        // 正常となった場合、解消データを登録
                        warnMng.delete(AgentConstant.WarnObs_AuditTmp_DriveSpace, "");
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("一時ファイル保存先ドライブの空きの取得に失敗しました。", ex);
                    warnMng.add(AgentConstant.WarnObs_TmpDir_NotFound);
                }

                // Whether an administrator report mail will be sent, which needs a report
                // recipient.
                bool sendReportMail = false;
                // Whether any notification mail will be sent, which needs complete SMTP settings.
                bool sendSpecMail = false;

                // メール送信設定
                try
                {
                    // Seeded from settings: SMTP is needed if report mail or access-notify report
                    // mail is on; the report recipient is needed only for the latter.
                    sendSpecMail = setting.ReportMail.sendMail | setting.AccessMonitoringNotifing.IsSendReportMail;
                    sendReportMail = setting.AccessMonitoringNotifing.IsSendReportMail;
                    // The monitoring rules are read only while at least one flag is still false;
                    // e.g. IsSendReportMail true sets both flags and skips the DB query.
                    if (!(sendReportMail & sendSpecMail))
                    {
                        //監視条件を取得する
                        List<AccessMonitoringRuleEditOnly> rules = null;
                        using (AuditDBManager dbMng = new AuditDBManager())
                        {
                            rules = dbMng.getEffectiveMonitoringRuleList();
                            if (rules.Count != 0)
                            {
                                foreach (AccessMonitoringRuleEditOnly emMng in rules)
                                {
                                    // A rule with specified-mail or administrator transmission
                                    // needs SMTP settings; only administrator transmission needs
                                    // the report recipient.
                                    sendSpecMail |= emMng.trans_kind_specified_mail | emMng.trans_kind_administrator;
                                    sendReportMail |= emMng.trans_kind_administrator;
                                    // Once both flags are true, further rules cannot change
                                    // anything, so the loop stops.
                                    if (sendReportMail & sendSpecMail)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    // On failure the flags keep whatever values they had reached, and the mail
                    // checks below still use them.
                    logger.Error("メール通知設定の取得に失敗しました", ex);
                }
                try
                {
                    if (sendSpecMail)
                    {
                        // Here true means the SMTP settings are complete; each missing item turns
                        // it false.
                        bool error = true;
                        Common.Mail.MailSetting mailSetting = setting.Mail;
                        if (string.IsNullOrEmpty(mailSetting.from)) error = false;
                        if (string.IsNullOrEmpty(mailSetting.server)) error = false;
                        // The user name and password must both be set or both be empty; e.g. a
                        // user name without a password turns the flag false.
                        if (string.IsNullOrEmpty(mailSetting.username) ^ string.IsNullOrEmpty(mailSetting.password)) error = false;
                        if (error)
                        {
                            warnMng.delete(AgentConstant.WarnObs_MailSetting, "");
                        }
                        else
                        {
                            warnMng.add(AgentConstant.WarnObs_MailSetting);
                        }
                    }
                    else
                    {
                        // No mail is needed, so the warning is cleared even if the SMTP settings
                        // are incomplete.
                        warnMng.delete(AgentConstant.WarnObs_MailSetting, "");
                    }

                    if (sendReportMail)
                    {
                        bool error = true;
                        ReportMailSetting reportMailSetting = setting.ReportMail;
                        // Report mail needs only a recipient address.
                        if (string.IsNullOrEmpty(reportMailSetting.to)) error = false;
                        if (error)
                        {
                            warnMng.delete(AgentConstant.WarnObs_ReportMailSetting, "");
                        }
                        else
                        {
                            warnMng.add(AgentConstant.WarnObs_ReportMailSetting);
                        }
                    }
                    else
                    {
                        warnMng.delete(AgentConstant.WarnObs_ReportMailSetting, "");
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("メール送信設定の取得に失敗しました", ex);
                }
                // 設定ファイルのバックアップ
                try
                {
                    // The config file is looked up in the folder of the running assembly.
                    string dir_conf = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location); //Config PATH
                    string dir_conf_file = System.IO.Path.Combine(dir_conf, "VVAULTAUDITAgent.config"); 
                    System.IO.DirectoryInfo dir_info = new System.IO.DirectoryInfo(setting.DB.DB_Data_Dir);
                    // The backup folder sits in the parent of the DB data directory;
                    // CreateDirectory does nothing if it already exists.
                    string dir_conf_bk = System.IO.Path.Combine(dir_info.Parent.FullName, "backup_conf"); //Config Backup PATH
                    System.IO.Directory.CreateDirectory(dir_conf_bk);
                    string dir_conf_bk_file = System.IO.Path.Combine(dir_conf_bk, "VVAULTAUDITAgent.config");
                    string dir_tmp = null;
                    // Picks a random file name that does not yet exist in the backup folder, to
                    // use as a temporary copy.
                    do
                    {
                        dir_tmp = System.IO.Path.Combine(dir_conf_bk, System.IO.Path.GetRandomFileName());
                    }
                    while (System.IO.File.Exists(dir_tmp));

                    try
                    {
                        // Copying to a temporary file first means the current backup is only
                        // replaced by a complete copy.
                        System.IO.File.Copy(dir_conf_file, dir_tmp);
                        // The previous backup is kept under the same base name with a .bk
                        // extension.
                        string old = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(dir_conf_bk_file), System.IO.Path.GetFileNameWithoutExtension(dir_conf_bk_file) + ".bk");
                        // Any existing .bk file is removed before Replace writes it again.
                        if (System.IO.File.Exists(old))
                            System.IO.File.Delete(old);
                        // Replace needs an existing destination, so the first backup is a Move;
                        // afterwards Replace moves the current backup to .bk and puts the
                        // temporary copy in its place.
                        if(System.IO.File.Exists(dir_conf_bk_file))
                            System.IO.File.Replace(dir_tmp, dir_conf_bk_file, old);
                        else
                            System.IO.File.Move(dir_tmp, dir_conf_bk_file);
                    }
                    finally
                    {
                        // Removes the temporary copy if Replace or Move did not consume it.
                        if (System.IO.File.Exists(dir_tmp))
                            System.IO.File.Delete(dir_tmp);
                    }
                }
                catch (Exception ex)
                {
                    // A failed backup is only logged as a warning; the pass continues to sendMail.
                    logger.Warn("設定ファイルのバックアップに失敗しました。", ex);
                }

                logger.Debug("環境チェック完了");
                // Runs after every check, so all adds and deletes from this pass are recorded
                // before it.
                warnMng.sendMail();
            }
            catch (FailDBControleException ex1)
            {
                // Sent only on the first such failure; the flag then blocks repeats until a later
                // pass resets it.
                if (!IsSendDBDirNotFoundMail)
                {
                    try
                    {
                        WarnObstacleManager warnMng = new WarnObstacleManager(AgentConstant.JobType_EnvCheck);
                        // A new manager is needed because the one from the try block is out of
                        // scope; the DB-directory code is passed directly.
                        warnMng.sendMail(null, null, AgentConstant.WarnObs_DBDir_NotFound);
                        IsSendDBDirNotFoundMail = true;
                    }
                    catch (Exception ex)
                    {
                        logger.Error("メール送信でエラー", ex);
                    }
                }
                logger.Error("DB格納ドライブに接続できませんでした。", ex1);
            }
            catch (Exception ex)
            {
                // Any other error ends the pass without reaching the final sendMail.
                logger.Error("予期しないエラー", ex);
            }
        }
    }
}
