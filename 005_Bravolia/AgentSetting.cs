/*
 * Holds the agent's whole configuration, kept in an XML file and written by SettingManager. Nested
 * objects group the database, folder, mail, domain, event-log, proxy and detection settings. The
 * remaining fields are job times, intervals and thresholds. The check* methods compare a
 * free-space figure against the thresholds. copyObj returns a copy whose nested objects are copied
 * too, so edits to the copy do not reach the original.
 */
using System;
using Common;
using Common.Mail;

namespace Bravolia.Audit
{
    /// <summary>
    /// エージェントの設定（VVAULTAUDITAgent.config）。SettingManager が読み書きする
    /// </summary>
    [Serializable]
    public class AgentSetting : IManagedSetting, XMLFile
    {
        /// <summary>週の区切りの曜日（日曜=0）</summary>
        public int Install_DOW = 0;
        /// <summary>
        /// Every nested object is created up front, so a new setting, or one read from a file that
        /// lacks a section, still has non-null members.
        /// </summary>
        public DBSetting DB = new DBSetting();
        public BasicSetting Basic = new BasicSetting();
        public MailSetting Mail = new MailSetting();
        public ReportMailSetting ReportMail = new ReportMailSetting();
        public DomainSetting Domain = new DomainSetting();
        public EventLogSetting EventLog = new EventLogSetting();
        public AccessMonitoringNotifingSetting AccessMonitoringNotifing = new AccessMonitoringNotifingSetting();
        public AttackDetectionSettingBean AttackDetectionSettingBean = new AttackDetectionSettingBean();

        /// <summary>ライセンスサイトのURL（末尾は /）</summary>
        public string WebSiteUrl = "";
        public ProxySetting WebSiteProxy = new ProxySetting();

        /// <summary>テーブル保守ジョブの開始時刻（HH:mm）</summary>
        public string Maintenance_Job_Start_HM = "02:00";
        /// <summary>ビューアのログインサービス（LoginCtrl）のURL。ビューアや他のエージェントは https://<アクセスポイント>/Login を呼ぶ</summary>
        public string Login_Url = "http://127.0.0.1:20080";
        /// <summary>ビューア（アプリサーバ）の無操作タイムアウト[分]</summary>
        public int Viewer_Timeout_M = 30;
        /// <summary>EventSurveillant の実行間隔[分]・1回に読むイベント数・実行時間の上限[分]</summary>
        public int ESV_Exec_Interval_M = 1;
        public int ESV_Exec_Limit = 10000;
        public int ESV_Wait_Limit_M = 60;
        public int Get_Group_Interval_M = 60;
        public int EnvCheck_Exec_Interval_M = 60;
        public int MACheck_Exec_Interval_M = 5;
        public int MACheck_Thread_Num = 4;
        public int LogImportCheck_Job_Interval_M = 60;
        public int SupportLog_Job_Interval_M = 1440;

        /// <summary>空き容量の警告の閾値[バイト]（DB、アーカイブ、CSV、一時フォルダ）</summary>
        public long DBData_Free_Threshold = 1L << 30;
        /// <summary>
        /// 1L &lt;&lt; 30 is 1,073,741,824 bytes (1 GiB), the default for all four thresholds.
        /// </summary>
        public long Arc_Free_Threshold = 1L << 30;
        public long CSV_Free_Threshold = 1L << 30;
        public long Tmp_Free_Threshold = 1L << 30;
        /// <summary>DB登録の負荷軽減モード Low のときの1行あたりの待ち時間[ms]</summary>
        public int DBReg_Low_Delay_MS = 1;

        /// <summary>空き容量が閾値を下回っていれば true</summary>
        public bool checkDBDataFree(long free) { return free < DBData_Free_Threshold; }
        /// <summary>
        /// The test is strictly less than: free space exactly at the threshold does not warn.
        /// </summary>
        public bool checkArcFree(long free) { return free < Arc_Free_Threshold; }
        public bool checkCSVFree(long free) { return free < CSV_Free_Threshold; }
        public bool checkTmpFree(long free) { return free < Tmp_Free_Threshold; }

        /// <summary>DB登録の1行あたりの待ち時間[ms]（0 は待たない）</summary>
        public int getDelayTime(PerformanceDelayMode mode)
        {
            // Only Low waits; with the default of 1 each row waits 1 ms, and every other mode
            // returns 0.
            return mode == PerformanceDelayMode.Low ? DBReg_Low_Delay_MS : 0;
        }

        public object copyObj()
        {
            // MemberwiseClone copies the ints, longs and strings directly; each nested object is
            // then replaced by its own copy, so any new reference-type field must be copied here
            // too or it will be shared.
            AgentSetting copy = (AgentSetting)MemberwiseClone();
            copy.DB = (DBSetting)DB.copyObj();
            copy.Basic = (BasicSetting)Basic.copyObj();
            copy.Mail = Mail.copyObj();
            copy.ReportMail = (ReportMailSetting)ReportMail.copyObj();
            copy.Domain = (DomainSetting)Domain.copyObj();
            copy.EventLog = (EventLogSetting)EventLog.copyObj();
            copy.AccessMonitoringNotifing = AccessMonitoringNotifing.copyObj();
            copy.AttackDetectionSettingBean = (AttackDetectionSettingBean)AttackDetectionSettingBean.copyObj();
            copy.WebSiteProxy = (ProxySetting)WebSiteProxy.copyObj();
            return copy;
        }
    }
}
