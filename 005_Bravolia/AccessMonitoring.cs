/*
 * Defines the data shapes for access monitoring rules: WCF contracts for a rule and its search
 * conditions, and DB entities mapped through DBTable and DBColumn attributes.
 * AccessMonitoringRuleEditOnly is the current rule row. It stores operation status, search
 * condition and measure numbers in storage form (int and JSON text) and shows typed views of them
 * to WCF clients through wrapper properties. ToAccessMonitoringRule turns that row into the
 * smaller AccessMonitoringRule. AccessMonitoringRuleLog keeps the same rule columns plus
 * save_date, and MonitoringDetection maps detection hits into numbered tables whose DDL is given
 * in its attribute.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

using Bravolia.Audit.DB;
using Bravolia.Audit.Wcf;
using Data = System.Data;
using Common;

namespace Bravolia.Audit
{
    /// <summary>
    /// アクセス情報監視ルールのDTO
    /// </summary>
    [DataContract(Namespace = "wcf", Name = "AccessMonitoringRule")]
    public class AccessMonitoringRule
    {
        /// <summary>
        /// All members are required when deserialized; the three measure numbers come from
        /// positions 0, 1 and 2 of the JSON list that ToAccessMonitoringRule reads.
        /// </summary>
        [DataMember(IsRequired = true)]
        public bool operation_status { get; set; }
        [DataMember(IsRequired = true)]
        public String rule_id { get; set; }
        [DataMember(IsRequired = true)]
        public String rule_name { get; set; }
        [DataMember(IsRequired = true)]
        public int measure_numbers_1 { get; set; }
        [DataMember(IsRequired = true)]
        public int measure_numbers_2 { get; set; }
        [DataMember(IsRequired = true)]
        public int measure_numbers_3 { get; set; }
    }


    /// <summary>
    /// アクセス情報監視検索条件のDTO
    /// </summary>
    [DataContract(Namespace = "wcf", Name = "AccessMonitoringSearchConditions")]
    public class AccessMonitoringSearchConditions
    {
        /// <summary>
        /// Holds a rule_id, a time_created range and a descending-order flag; all four members must
        /// be present when a message is deserialized.
        /// </summary>
        [DataMember(IsRequired = true)]
        public String rule_id { get; set; }
        [DataMember(IsRequired = true)]
        public System.DateTime time_created_start { get; set; }
        [DataMember(IsRequired = true)]
        public System.DateTime time_created_end { get; set; }
        [DataMember(IsRequired = true)]
        public bool is_desc_of_time_created { get; set; }
    }


    /// <summary>
    /// 監視ルール最新版のDB操作用Entity
    /// </summary>
    [Bravolia.Audit.DB.DBTable("monitoring_rule")]
    [Serializable]
    [DataContract(Namespace = "wcf", Name = "AccessMonitoringRuleEditOnly")]
    public class AccessMonitoringRuleEditOnly
    {
        /// <summary>
        /// Marked IsSerial and without DataMember, so it is mapped to the table but left out of the
        /// WCF contract, like every member below that lacks DataMember.
        /// </summary>
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.Int64, IsSerial = true)]
        public long history_id { get; set; }
        /// <summary>
        /// Optional in this contract, unlike the required rule_id of AccessMonitoringRule, so a
        /// client may send an edit without it.
        /// </summary>
        [DataMember(IsRequired = false)]
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.String)]
        public String rule_id { get; set; }
        [DataMember(IsRequired = true)]
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.String)]
        public String rule_name { get; set; }

        /// <summary>
        /// Stored in the operation_status column; the bool property below is what WCF clients see,
        /// and both read and write this same int.
        /// </summary>
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.Int32, Name = "operation_status")]
        public int operation_status_int { get; set; }
        [DataMember(IsRequired = true)]
        public bool operation_status
        {
            get
            {
                // Only exactly 1 reads as true; a stored 2 or -1 reads as false.
                return operation_status_int == 1 ? true : false;
            }
            set
            {
                // Writes normalize to 1 or 0, so a round trip through the bool turns any other
                // stored value into 0 or 1.
                if (value) operation_status_int = 1;
                else operation_status_int = 0;
            }
        }

        /// <summary>
        /// Parsed form of condition_str, filled lazily by the getter or directly by the setter.
        /// </summary>
        private Bravolia.Audit.Wcf.AuditLogSearchConditions _condition = null;
        /// <summary>
        /// JSON text of the search condition; this is the value persisted to the condition column.
        /// </summary>
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.Object, Name = "condition")]
        public String condition_str { get; set; }
        [DataMember(IsRequired = true)]
        public Bravolia.Audit.Wcf.AuditLogSearchConditions condition
        {
            get
            {
                // Once parsed, the cached object wins, so assigning condition_str afterwards does
                // not change what this getter returns.
                if (_condition != null) return _condition;
                if (!String.IsNullOrEmpty(condition_str))
                {
                    _condition = Common.Utility.jsonToObj<Bravolia.Audit.Wcf.AuditLogSearchConditions>(condition_str);
                    return _condition;
                }
                // Null or empty JSON text yields null and leaves the cache empty, so a later
                // non-empty condition_str is still parsed.
                return null;
            }
            set
            {
                // Setting both fields keeps the cached object and the stored JSON consistent.
                _condition = value;
                condition_str = Common.Utility.objToJson(value);
            }
        }


        /// <summary>検知通知の種類
        /// 右ビットから、
        /// 1bit トランザクション全てを検出
        /// 2bit 運用管理権限のアクセス通知
        /// 3bit 指定した Mail アドレスへの通知
        /// 例： 3は1bitと2bitの両方
        /// </summary>
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.Int32)]
        public int trans_kind { get; set; }
        [DataMember(IsRequired = true)]
        public bool trans_kind_event
        {
            // Bit 1 of trans_kind; for trans_kind 5 (binary 101) this is true,
            // trans_kind_administrator is false and trans_kind_specified_mail is true.
            get { return (trans_kind & 1) == 1; }
            set
            {
                // Setting ORs the bit in and clearing ANDs with its complement, so other bits stay
                // as they are: 5 with this set to false becomes 4.
                if (value) trans_kind = trans_kind | 1;
                else trans_kind = trans_kind & ~1;
            }
        }
        [DataMember(IsRequired = true)]
        public bool trans_kind_administrator
        {
            get { return (trans_kind & 2) == 2; }
            set
            {
                // For trans_kind 5, setting this to true gives 7; setting it to false on 7 gives 5
                // again.
                if (value) trans_kind = trans_kind | 2;
                else trans_kind = trans_kind & ~2;
            }
        }
        [DataMember(IsRequired = true)]
        public bool trans_kind_specified_mail
        {
            // Bit 4; true when trans_kind is 4, 5, 6 or 7.
            get { return (trans_kind & 4) == 4; }
            set
            {
                if (value) trans_kind = trans_kind | 4;
                else trans_kind = trans_kind & ~4;
            }
        }

        /// <summary>
        /// Stored and sent as one string; its format is not checked here.
        /// </summary>
        [DataMember(IsRequired = true)]
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.String)]
        public string mail_addrs { get; set; }
        /// <summary>
        /// JSON list of ints kept only in the DB column; clients get these numbers through
        /// ToAccessMonitoringRule, not as a DataMember.
        /// </summary>
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.Object)]
        public string measure_numbers { get; set; }        

        /// <summary>
        /// 検知に応じた処理を抽象クラス監視検知かどうかで判別
        /// </summary>
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.Int32)]
        public int detect_event_table_num { get; set; }
        /// <summary>
        /// Like detect_event_table_num, persisted but not part of the WCF contract.
        /// </summary>
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.Int64)]
        public long detect_event_id { get; set; }

        /// <summary>
        /// Copies status, id and name, then unpacks measure_numbers: the JSON "[10,20,30]" gives
        /// measure_numbers_1 = 10, measure_numbers_2 = 20 and measure_numbers_3 = 30.
        /// </summary>
        public AccessMonitoringRule ToAccessMonitoringRule()
        {
            AccessMonitoringRule rule = new AccessMonitoringRule();
            rule.operation_status = this.operation_status;
            rule.rule_id = this.rule_id;
            rule.rule_name = this.rule_name;

            // A null or empty measure_numbers leaves all three at 0. A non-empty list must hold at
            // least three elements because indexes 0 to 2 are read directly, and any extra
            // elements are ignored.
            if (!String.IsNullOrEmpty(this.measure_numbers))
            {
                var tmp = Common.Utility.jsonToObj<List<int>>(this.measure_numbers);
                rule.measure_numbers_1 = tmp[0];
                rule.measure_numbers_2 = tmp[1];
                rule.measure_numbers_3 = tmp[2];
            }
            return rule;
        }
    }


    /// <summary>
    /// 監視ルールの更新履歴のDB操作用Entity
    /// </summary>
    [Bravolia.Audit.DB.DBTable("monitoring_rule_log")]
    [Serializable]
    [DataContract(Namespace = "wcf", Name = "AccessMonitoringRuleLog")]
    public class AccessMonitoringRuleLog
    {
        /// <summary>
        /// Same rule columns as AccessMonitoringRuleEditOnly, plus save_date, for rows in
        /// monitoring_rule_log.
        /// </summary>
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.Int64, IsSerial = true)]
        public long history_id { get; set; }
        [DataMember(IsRequired = true)]
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.String)]
        public String rule_id { get; set; }
        [DataMember(IsRequired = true)]
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.String)]
        public String rule_name { get; set; }
        /// <summary>
        /// A plain int here with no bool wrapper and no DataMember, so clients of this contract do
        /// not receive the status.
        /// </summary>
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.Int32)]
        public int operation_status { get; set; }

        private Bravolia.Audit.Wcf.AuditLogSearchConditions _condition = null;
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.Object, Name = "condition")]
        public String condition_str { get; set; }
        [DataMember(IsRequired = true)]
        public Bravolia.Audit.Wcf.AuditLogSearchConditions condition
        {
            get
            {
                // Same lazy JSON parsing and caching as AccessMonitoringRuleEditOnly.condition.
                if (_condition != null) return _condition;
                if (!String.IsNullOrEmpty(condition_str))
                {
                    _condition = Common.Utility.jsonToObj<Bravolia.Audit.Wcf.AuditLogSearchConditions>(condition_str);
                    return _condition;
                }
                return null;
            }
            set
            {
                _condition = value;
                condition_str = Common.Utility.objToJson(value);
            }
        }

        /// <summary>検知通知の種類
        /// 右ビットから、
        /// 1bit トランザクション全てを検出
        /// 2bit 運用管理権限のアクセス通知
        /// 3bit 指定した Mail アドレスへの通知
        /// 例： 3は1bitと2bitの両方
        /// </summary>
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.Int32)]
        public int trans_kind { get; set; }

        /// <summary>
        /// Neither mail_addrs nor trans_kind above carries DataMember, so both are persisted but
        /// not sent over WCF.
        /// </summary>
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.String)]
        public string mail_addrs { get; set; }
        /// <summary>
        /// Required in the contract and stored as a DateTime column.
        /// </summary>
        [DataMember(IsRequired = true)]
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.DateTime)]
        public DateTime save_date { get; set; }
    }


    /// <summary>
    /// 監視検知結果
    /// </summary>
    [Bravolia.Audit.DB.DBTable("monitoring_detection_", NameFutterProperty = "table_number",
        CreateSQL = "create table {0}( table_type varchar(128) NOT NULL, id bigint NOT NULL, history_id bigint NOT NULL, rule_id varchar(36) NOT NULL, time_created timestamp without time zone NOT NULL, CONSTRAINT {0}_pkey PRIMARY KEY (table_type,id,history_id))WITH (OIDS=FALSE);CREATE INDEX {0}_rule_id ON {0}(rule_id);CREATE INDEX {0}_time_created ON {0}(time_created);",
        DropSQL="drop table {0};")]
    [Serializable]
    public class MonitoringDetection
    {
        /// <summary>
        /// テーブル名の末尾に付け足される番号
        /// </summary>
        public int table_number { get; set; }

        /// <summary>
        /// table_type, id and history_id together form the primary key in CreateSQL, so one table
        /// cannot hold the same triple twice; rule_id and time_created each get an index.
        /// table_number above has no DBColumn, so it is not written as a column.
        /// </summary>
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.String)]
        public String table_type { get; set; }
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.Int64)]
        public long id { get; set; }
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.Int64)]
        public long history_id { get; set; }
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.String)]
        public String rule_id { get; set; }
        /// <summary>
        /// Maps to timestamp without time zone, so the column keeps no time zone information.
        /// </summary>
        [Bravolia.Audit.DB.DBColumn(System.Data.DbType.DateTime)]
        public DateTime time_created { get; set; }
    }
}
