/*
 * Holds the terms of a license and decides whether it has lapsed. Each check method compares a
 * setting or list against a limit and stores the result in a flag. isLapse ORs those flags with
 * the expiry test and LastCheckStatus. checkLapse runs the checks and throws on the first failure,
 * and getLapseMessage turns the stored flags into text. The flags keep their last values, so the
 * checks must run before isLapse or getLapseMessage reflect current settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Collections.Concurrent;
using Common;
using Common.license;

namespace Bravolia.Audit
{
    /// <summary>
    /// ライセンス情報の実体
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "Bravolia.Audit",Name="LicenseInfo")]
    public class LicenseInfoBean
    {
        [LicenseProperty("1.0.0", PropertyType.TEXT,IsRequired=false)]
        [DataMember(IsRequired = true)]
        public string user_login_id { get; set; }
        
        [LicenseProperty("1.0.0", PropertyType.TEXT, IsRequired = false)]
        [DataMember(IsRequired = true)]
        public string validity { get; set; }

        /// <summary>
        /// Parses validity as year/month/day in the invariant culture and moves it to 23:59:59 of
        /// that day, so the license stays valid through its whole last day. Null or empty means no
        /// expiry date, and text in another format makes ParseExact throw.
        /// </summary>
        public DateTime? ValidityDate {
            get {
                if (string.IsNullOrEmpty(validity))
                {
                    return null;
                }
                else
                {
                    DateTime result = DateTime.ParseExact(validity, "yyyy/M/d", System.Globalization.CultureInfo.InvariantCulture);
                    result = result.AddHours(23);
                    result = result.AddMinutes(59);
                    return result.AddSeconds(59);
                }
            }
        }

        [DataMember(IsRequired = true)]
        public bool isValidityOver
        {
            get
            {

                // Compares against local time now; without a validity date the license never
                // counts as expired.
                return ValidityDate != null ? ValidityDate < DateTime.Now : false;

            }
            // The setter ignores incoming values, so the getter always recomputes from validity.
            set { }
        }

        [LicenseProperty("1.0.0")]
        [DataMember(IsRequired = true)]
        public string serial_number { get; set;}

        [LicenseProperty("1.0.0")]
        [DataMember(IsRequired = true)]
        public string system_vendor { get; set; }

        [LicenseProperty("1.0.0")]
        [DataMember(IsRequired = true)]
        public string system_name { get; set; }

        [LicenseProperty("1.0.0")]
        [DataMember(IsRequired = true)]
        public string license_description { get; set; }

        [LicenseProperty("1.0.0", PropertyType.TEXT, IsRequired = false)]
        [DataMember(IsRequired = true)]
        public string node_id { get; set; }

        [LicenseProperty("1.0.0")]
        [DataMember(IsRequired = true)]
        public string system_version { get; set; }

        [LicenseProperty("1.0.0", PropertyType.TEXT, IsRequired = false)]
        [DataMember(IsRequired = true)]
        public string license_code { get; set; }

        [LicenseProperty("1.0.0", PropertyType.TEXT, IsRequired = false)]
        [DataMember(IsRequired = true)]
        public string license_type { get; set; }

        public bool EqualsType(string licenseType)
        {
            // Case-sensitive comparison that tolerates null: two nulls match, and a null
            // license_type matches nothing else.
            return license_type == null ? licenseType == null : license_type.Equals(licenseType);
        }

        [LicenseProperty("1.0.0")]
        [DataMember(IsRequired = true)]
        public string validity_notification_pattern { get; set; }
        
        public int validity_notification_start
        {
            get
            {
                int result = 0;

                // "0" gives 0, "1" gives 10 and "2" gives 90; null or any other code throws when
                // the property is read.
                switch (validity_notification_pattern)
                {
                    case "0":
                        result = 0;
                        break;
                    case "1":
                        result = 10;
                        break;
                    case "2":
                        result = 90;
                        break;
                    default:
                        throw new InvalidOperationException("予期しないvalidity_notification_pattern＝" + validity_notification_pattern);
                }
                return result;
            }
        }



        /// <summary>
        /// Stored as text; checkMaxTableLmitOver treats null or empty as no limit and otherwise
        /// parses it with int.Parse.
        /// </summary>
        [LicenseProperty("1.0.0",PropertyType.NUMBER,IsRequired=false)]
        [DataMember(IsRequired = true)]
        public string max_table_lmit { get; set; }

        [LicenseProperty("3.0.0", PropertyType.NUMBER, IsRequired = false)]
        [DataMember]
        public string access_monitoring_rule_limit { get; set; }

        [LicenseProperty("1.0.0",PropertyType.FLAG)]
        [DataMember(IsRequired = true)]
        public bool archive { get; set; }

        [LicenseProperty("1.0.0",PropertyType.FLAG)]
        [DataMember(IsRequired = true)]
        public bool restore { get; set; }

        [LicenseProperty("2.0.0", PropertyType.FLAG, IsRequired = false)]
        [DataMember]
        public bool multi_controller { get; set; }

        [LicenseProperty("3.0.0", PropertyType.FLAG, IsRequired = false)]
        [DataMember]
        public bool access_monitoring { get; set; }
        
        [LicenseProperty("1.1.0",IsRequired=false)]
        [DataMember]
        public string last_confirmation { get; set; }
        public DateTime LastConfirmationDate{
            get {
                // Unlike NextConfirmationDate there is no empty check, so a null or empty
                // last_confirmation makes ParseExact throw.
                return DateTime.ParseExact(last_confirmation, "yyyy/M/d HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        [LicenseProperty("1.1.0",IsRequired=false)]
        [DataMember]
        public string next_confirmation { get; set; }
        public DateTime NextConfirmationDate {
            get {
                // An empty next_confirmation yields DateTime.MinValue instead of throwing.
                return string.IsNullOrEmpty(next_confirmation)
                    ? DateTime.MinValue
                    : DateTime.ParseExact(next_confirmation, "yyyy/M/d HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        [LicenseProperty("1.1.0",IsRequired=false)]
        [DataMember]
        public string confirmation_limit { get; set; }
        public DateTime ConfirmationLimitDate
        {
            get
            {
                // Date only, so the result is midnight at the start of that day.
                return DateTime.ParseExact(confirmation_limit, "yyyy/M/d", System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        [LicenseProperty("1.1.0", IsRequired = false)]
        [DataMember]
        public string confirmation_extra { get; set; }
        public DateTime ConfirmationExtraDate
        {
            get
            {
                return DateTime.ParseExact(confirmation_extra, "yyyy/M/d", System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Not a data member; any value other than SUCCESS makes isLapse true.
        /// </summary>
        public LicenseErrorStatus LastCheckStatus { get; set; }
        /// <summary>
        /// 制限値を超えていたらtrue
        /// </summary>
        [DataMember(IsRequired = true)]
        public bool isMaxTableLmitOver { get; set; }
        
        /// <summary>
        /// When a current setting is given and Table_Maintenance_W is unchanged, returns false and
        /// leaves isMaxTableLmitOver at its earlier value. Otherwise, with a limit of "52", a new
        /// value of 60 sets the flag, 52 clears it, and 0 or below always counts as over.
        /// </summary>
        public bool checkMaxTableLmitOver(AgentSetting curSetting, AgentSetting newSetting)
        {
            if (curSetting != null)
            {
                if (curSetting.Basic.Table_Maintenance_W == newSetting.Basic.Table_Maintenance_W)
                {
                    return false;
                }
            }
            if (string.IsNullOrEmpty(max_table_lmit))
            {
                isMaxTableLmitOver = false;
            }
            else
            {
                isMaxTableLmitOver = newSetting.Basic.Table_Maintenance_W <= 0
                                       ? true
                                       : int.Parse(max_table_lmit) < newSetting.Basic.Table_Maintenance_W;
            }

            return isMaxTableLmitOver;
        }

        /// <summary>
        /// アーカイブを作成できないならtrue
        /// </summary>
        public bool isArchiveProhibited { get; set; }

        /// <summary>
        /// Uses the same unchanged-setting shortcut; otherwise the flag is set only when archive
        /// maintenance is on and the license lacks archive.
        /// </summary>
        public bool checkArchiveProhibited(AgentSetting curSetting, AgentSetting newSetting)
        {
            if (curSetting != null && curSetting.Basic.Arc_Maintenance_Exec == newSetting.Basic.Arc_Maintenance_Exec)
            {
                return false;
            }
            isArchiveProhibited = newSetting.Basic.Arc_Maintenance_Exec && archive == false;

            return isArchiveProhibited;
        }
        public bool isMAServerExist { get; set; }

        public bool checkMAServer(List<ManagedAgentServerInfo> infList)
        {
            // Any managed server in the list counts against a license without multi_controller; an
            // empty list clears the flag.
            isMAServerExist = infList.Count > 0 && multi_controller == false;

            return isMAServerExist;
        }
        [DataMember(IsRequired = true)]
        public bool isLapse {
            get
            {
                // Combines the stored flags with the live expiry test; the empty setter keeps it a
                // data member.
                return isValidityOver || isMaxTableLmitOver || isArchiveProhibited || isMAServerExist
                    || LastCheckStatus != LicenseErrorStatus.SUCCESS || isAMRuleNumOver;
            }
            set { }
        }
        [DataMember]
        public bool isSuccessfulUpdateStatusDat { get; set; }

        [DataMember]
        public bool isAMRuleNumOver { get; set; }
        public bool checkAMRuleNumOver(List<AccessMonitoringRuleEditOnly> rules)
        {
            // Only null disables the limit; any other value, empty text included, goes through
            // int.Parse. With a limit of "3", four rules set the flag and three do not.
            if (access_monitoring_rule_limit == null)
            {
                isAMRuleNumOver = false;
            }
            else
            {
                isAMRuleNumOver = rules.Count > int.Parse(access_monitoring_rule_limit);
            }
            return isAMRuleNumOver;
        }
        /// <summary>
        /// ライセンス失効チェック
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="infList"></param>
        public void checkLapse(AgentSetting setting, List<ManagedAgentServerInfo> infList)
        {
            // When the static isLapseCheck is false, nothing runs and every flag keeps its value.
            if (isLapseCheck)
            {
                // Passing null as the current setting skips the unchanged-setting shortcut, so
                // both flags are recomputed.
                checkMaxTableLmitOver(null, setting);
                checkArchiveProhibited(null, setting);
                checkMAServer(infList);
                // Failures are raised in a fixed order and the first one throws, so later flags
                // such as isAMRuleNumOver keep their previous values.
                if (LastCheckStatus != LicenseErrorStatus.SUCCESS)
                {
                    throw new InvalidLicenseException(LicenseErrorStatusExt.getMessage(LastCheckStatus));
                }
                if (isValidityOver)
                {
                    throw new InvalidLicenseException("有効期限切れ");
                }
                if (isMaxTableLmitOver)
                {
                    throw new InvalidLicenseException("テーブル保持期限(" + max_table_lmit + "週)超過");
                }
                if (isArchiveProhibited)
                {
                    throw new InvalidLicenseException("アーカイブ作成不可");
                }
                if (isMAServerExist)
                {
                    throw new InvalidLicenseException("管理対象サーバ使用不可");
                }
                // The database is opened only after every earlier check has passed.
                using (var db = new DB.AuditDBManager())
                {
                    var rules = db.getEffectiveMonitoringRuleList();
                    checkAMRuleNumOver(rules);
                }
                if (isAMRuleNumOver)
                {
                    throw new InvalidLicenseException("アクセス監視ルール数制限(" + int.Parse(access_monitoring_rule_limit).ToString() + "個)超過");
                }
            }
        }

        public string getLapseMessage()
        {
            // Reads the stored flags without rerunning any check and leaves out expiry. Each
            // message ends with a separator, and the last separator is trimmed below.
            var strb = new System.Text.StringBuilder();
            if (isMaxTableLmitOver)
            {
                strb.Append("DBデータ保存期間がライセンスの制限値を超えています、");
            }
            if (isArchiveProhibited)
            {
                strb.Append("このライセンスではアーカイブ機能を利用できません、");
            }
            if (LastCheckStatus != LicenseErrorStatus.SUCCESS)
            {
                if (LastCheckStatus == LicenseErrorStatus.NODE_NOT_MATCH)
                {
                    strb.Append("ノード識別情報の不一致を検出しました、");
                }
                else
                {
                    strb.Append(LicenseErrorStatusExt.getMessage(LastCheckStatus)).Append("、");
                }
            }
            if (isMAServerExist)
            {
                strb.Append("このライセンスでは統合管理機能は利用できません、");
            }
            if (isAMRuleNumOver)
            {
                strb.Append("有効なアクセス監視ルール数が制限値を超えています、");
            }
            if (strb.Length == 0)
            {
                // No failures gives null, not an empty string.
                return null;
            }
            strb.Remove(strb.Length - 1, 1);
            return strb.ToString();
        }

        public LicenseInfoBean copyObj() {
            // MemberwiseClone copies every field, including the stored check flags and
            // LastCheckStatus.
            return (LicenseInfoBean)this.MemberwiseClone();
        }
        /// <summary>
        /// false ならライセンス失効チェックをしない （デバック用）
        /// </summary>
        public static bool isLapseCheck = true;
    }
}
