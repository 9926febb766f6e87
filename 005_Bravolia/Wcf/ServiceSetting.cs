/*
 * Exposes the agent's settings over WCF as a data contract and maps them to and from AgentSetting.
 * The AgentSetting constructor fills most members with copyObj copies. marge writes the editable
 * parts back onto an existing AgentSetting, and convert applies marge to a new one.
 */
using System;
using System.Runtime.Serialization;
using Common.Mail;

namespace Bravolia.Audit.Wcf
{
    // 通常の型を使用して、複合型を WCF サービスに追加できます。

    [Serializable]
    [DataContract(Namespace = "wcf", Name = "ServiceSetting")]
    public class ServiceSetting
    {
        [DataMember]
        public int Install_DOW { get; set; }

        /// <summary>
        /// データベースディレクトリ
        /// </summary>
        [DataMember]
        public string DB_Data_Dir { get; set; }

        /// <summary>
        /// 基本設定
        /// </summary>
        [DataMember]
        public BasicSetting Basic { get; set; }

        /// <summary>
        /// メール設定
        /// </summary>
        [DataMember]
        public MailSetting Mail { get; set; }

        /// <summary>
        /// レポートメール
        /// </summary>
        [DataMember]
        public ReportMailSetting ReportMail { get; set; }

        /// <summary>
        /// ライセンスプロキシ設定
        /// </summary>
        [DataMember(IsRequired = false)]
        public ProxySetting LicenseProxy { get; set; }

        // 2020/10/06 ドメイン判定对応 Start
        [DataMember]
        public DomainSetting Domain { get; set; }
        // 2020/10/06 ドメイン判定对応 End

        [DataMember(IsRequired = false)]
        public String MaintenanceJobStartHM { get; set; }

        [DataMember(IsRequired = false)]
        public CSVOutputStatus CSVOutputStatus { get; set; }

        /// <summary>
        /// アクセス監視通知（サービスの独自設定に対応した版）
        /// </summary>
        [DataMember(IsRequired = false)]
        public AccessMonitoringNotifingSetting AccessMonitoringNotifing = new AccessMonitoringNotifingSetting();

        /// <summary>
        /// 侵害検知通知
        /// </summary>
        [DataMember(IsRequired = false)]
        public AttackDetectionSettingBean AttackDetectionSettingBean = new AttackDetectionSettingBean();

        /// <summary>
        /// Only Basic, Mail and LicenseProxy get instances here, so ReportMail and Domain stay
        /// null. The data contract serializer runs neither constructors nor field initializers, so
        /// after deserialization any member missing from the message is null.
        /// </summary>
        public ServiceSetting()
        {
            Basic = new BasicSetting();
            Mail = new MailSetting();
            LicenseProxy = new ProxySetting();
        }

        public ServiceSetting(AgentSetting setting)
        {
            this.Install_DOW = setting.Install_DOW;

            this.DB_Data_Dir = setting.DB.DB_Data_Dir;
            this.Basic = (BasicSetting) setting.Basic.copyObj();
            this.Mail = setting.Mail.copyObj();
            this.ReportMail = (ReportMailSetting) setting.ReportMail.copyObj();
           // 2020/10/06 ドメイン判定对応 Start
            this.LicenseProxy = setting.WebSiteProxy;
            this.Domain = (DomainSetting)setting.Domain.copyObj();
            // 2020/10/06 ドメイン判定对応 End
            this.AccessMonitoringNotifing = setting.AccessMonitoringNotifing.copyObj();
            this.AttackDetectionSettingBean = (AttackDetectionSettingBean) setting.AttackDetectionSettingBean.copyObj();
            this.MaintenanceJobStartHM = setting.Maintenance_Job_Start_HM;

        }

        /// <summary>
        /// Assigns this object's members to setting by reference, without copyObj. Install_DOW,
        /// DB_Data_Dir and CSVOutputStatus are not written, so setting keeps whatever it already
        /// held for them.
        /// </summary>
        public void marge(AgentSetting setting)
        {
            setting.Basic = this.Basic;
            setting.Mail = this.Mail;
            setting.ReportMail = this.ReportMail;

            setting.WebSiteProxy = this.LicenseProxy;

            // 2020/10/06 ドメイン判定对応 Start
            setting.Domain = this.Domain;
            // 2020/10/06 ドメイン判定对応 End
            setting.AccessMonitoringNotifing = this.AccessMonitoringNotifing;
            setting.AttackDetectionSettingBean = this.AttackDetectionSettingBean;
            setting.Maintenance_Job_Start_HM = this.MaintenanceJobStartHM;
        }

        /// <summary>
        /// The result holds only what marge writes; every other member keeps the value a new
        /// AgentSetting starts with.
        /// </summary>
        public AgentSetting convert()
        {
            AgentSetting s = new AgentSetting();
            marge(s);
            return s;
        }

    }

}
