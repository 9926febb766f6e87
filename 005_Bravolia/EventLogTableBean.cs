/*
 * Describes one event-log table as a database row and as a data contract, where several contract
 * members are typed views over raw integer columns. The enum properties cast to and from
 * data_status, arc_flag and their monitoring counterparts. The size properties return table plus
 * index size when read but store only the table size when written. Two getters build physical
 * table names through DBQueryUtil, and equality compares only type and number.
 */
using Common;
using Bravolia.Audit.DB;
using System;
using System.Runtime.Serialization;

namespace Bravolia.Audit
{
    /// <summary>
    /// apps_event_log_table_XX, process_event_log_table_XX テーブルのJavaBeanです
    /// </summary>
    [Serializable()]
    [DataContract(Namespace = "Bravolia.Audit", Name = "EventLogTable")]
    [DBTable("event_log_table")]
    public class EventLogTableBean : IEquatable<EventLogTableBean>
    {
        #region データベース上カラムに対応するプロパティ
        /// <summary>テーブル種別</summary>
        [DataMember(IsRequired = true, Order = 1)]
        [DBColumn(System.Data.DbType.String)]
        public string table_type { get; set; }

        /// <summary>テーブル番号</summary>
        [DataMember(IsRequired = true, Order = 2)]
        [DBColumn(System.Data.DbType.Int32)]
        public int table_number { get; set; }

        /// <summary>開始日時</summary>
        [DataMember(IsRequired = true, Order = 3)]
        [DBColumn(System.Data.DbType.DateTime)]
        public DateTime start_date { get; set; }

        /// <summary>終了日時</summary>
        [DataMember(IsRequired = true, Order = 4)]
        [DBColumn(System.Data.DbType.DateTime)]
        public DateTime end_date { get; set; }

        /// <summary>データステータス</summary>
        [DBColumn(System.Data.DbType.Int32)]
        public int data_status { get; set; }    // データステータス

        /// <summary>
        /// データステータス列挙型
        /// </summary>
        [DataMember(IsRequired = true, Order = 5)]
        public EventLogTableDataStatus DataStatus
        {
            // The cast does no range check, so an integer with no named EventLogTableDataStatus
            // member still comes back as an enum holding that number.
            get { return (EventLogTableDataStatus)data_status; }
            set { data_status = (int)value; }
        }

        /// <summary>アーカイブデータのサイズ</summary>
        [DataMember(IsRequired = true, Order = 6)]
        public long data_size
        {
            // Reading adds two columns, but writing stores the whole value in table_size and
            // leaves index_size as it was: with table_size 100 and index_size 20 the getter
            // returns 120, and assigning 120 then makes the getter return 140.
            get { return table_size + index_size; }
            set { table_size = value; }
        }

        /// <summary>アーカイブデータ情報</summary>
        [DataMember(IsRequired = true, Order = 7)]
        public ArchiveInfo ArchiveDataInfo { get; set; }

        /// <summary>アーカイブ状態</summary>
        [DBColumn(System.Data.DbType.Int32)]
        public int arc_flag { get; set; }   // アーカイブ状態

        /// <summary>
        /// アーカイブ状態
        /// </summary>
        [DataMember(IsRequired = true, Order = 8)]
        public EventLogTableArcFlag ArcFlag
        {
            // Same unchecked integer-to-enum cast as DataStatus, over the arc_flag column.
            get { return (EventLogTableArcFlag)this.arc_flag; }
            set { this.arc_flag = (int)value; }
        }

        /// <summary>アーカイブハッシュ</summary>
        [DBColumn(System.Data.DbType.String)]
        public string arc_hash { get; set; }   // アーカイブハッシュ値

        /// <summary>テーブルサイズ</summary>
        [DBColumn(System.Data.DbType.Int64)]
        public Int64 table_size { get; set; }    // テーブルサイズ

        /// <summary>インデックスサイズ</summary>
        [DBColumn(System.Data.DbType.Int64)]
        public Int64 index_size { get; set; }    // インデックスサイズ

        /// <summary>レコード数</summary>
        [DBColumn(System.Data.DbType.Int32)]
        public int record_num { get; set; }            // レコード数

        /// <summary>データカウント番号</summary>
        [DBColumn(System.Data.DbType.Int32)]
        public int data_count_id { get; set; }      // データカウント番号

        /// <summary>最終アクセス日時</summary>
        [DBColumn(System.Data.DbType.DateTime)]
        public DateTime last_access_date { get; set; }  // 最終アクセス日時

        /// <summary>監視データステータス</summary>
        [DBColumn(System.Data.DbType.Int32)]
        public int monitoring_data_status { get; set; }    // 監視データステータス

        /// <summary>
        /// 監視データステータス列挙型
        /// </summary>
        [DataMember(IsRequired = false)]
        public EventLogTableDataStatus MonitoringDataStatus
        {
            // Mirrors DataStatus for the monitoring copy of the data, reading and writing
            // monitoring_data_status.
            get { return (EventLogTableDataStatus)monitoring_data_status; }
            set { monitoring_data_status = (int)value; }
        }

        /// <summary>監視データサイズ</summary>
        [DataMember(IsRequired = false)]
        public long monitor_data_size
        {
            // Uses the same sum-on-read, table-only-on-write rule as data_size, over
            // monitoring_table_size and monitoring_index_size.
            get { return monitoring_table_size + monitoring_index_size; }
            set { monitoring_table_size = value; }
        }

        /// <summary>監視データのアーカイブデータ情報</summary>
        [DataMember(IsRequired = false)]
        public ArchiveInfo MonitoringArchiveDataInfo { get; set; }

        /// <summary>監視データのアーカイブ状態</summary>
        [DBColumn(System.Data.DbType.Int32)]
        public int monitoring_arc_flag { get; set; }

        /// <summary>
        /// 監視データのアーカイブ状態
        /// </summary>
        [DataMember(IsRequired = false)]
        public EventLogTableArcFlag MonitoringArcFlag
        {
            get { return (EventLogTableArcFlag)monitoring_arc_flag; }
            set { monitoring_arc_flag = (int)value; }
        }

        /// <summary>監視データのアーカイブハッシュ</summary>
        [DBColumn(System.Data.DbType.String)]
        public string monitoring_arc_hash { get; set; }

        /// <summary>監視テーブルサイズ</summary>
        [DBColumn(System.Data.DbType.Int64)]
        public Int64 monitoring_table_size { get; set; }

        /// <summary>監視インデックスサイズ</summary>
        [DBColumn(System.Data.DbType.Int64)]
        public Int64 monitoring_index_size { get; set; }
        #endregion

        /* データベース上に存在しないプロパティ */
        #region 監視対象かどうか.
        /// <summary>
        /// 監視対象かどうか
        /// </summary>
        public bool IsExecMonitor { get; set; }
        #endregion
        #region テーブル名取得
        /// <summary>
        /// テーブル名取得
        /// </summary>
        public String getTableName()
        {
            // Passes table_type and the table number as text to DBQueryUtil.getTableName and
            // returns its result as this entry's table name.
            return DBQueryUtil.getTableName(this.table_type, this.table_number.ToString());
        }
        /// <summary>
        /// アーカイブ監視テーブル名取得
        /// </summary>
        public String getTableNameAM()
        {
            // Passes the namespace-qualified name of the MonitoringDetection type, which is what
            // Type.ToString returns, in place of table_type and keeps this entry's table number.
            return DBQueryUtil.getTableName(typeof(MonitoringDetection).ToString(), this.table_number.ToString());
        }
        #endregion

        #region IEquatable<EventLogTableBean> メンバ

        /// <summary>
        /// Two beans are equal when table_type and table_number match; dates, statuses and sizes
        /// are ignored. A null argument, or a null table_type on this instance, raises
        /// NullReferenceException.
        /// </summary>
        public bool Equals(EventLogTableBean other)
        {
            return this.table_type.Equals(other.table_type) && this.table_number == other.table_number;
        }

        #endregion
    }

    /// <summary>
    /// アーカイブデータの情報
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "wcf", Name = "ArchiveInfo")]
    public class ArchiveInfo
    {
        /// <summary>
        /// アーカイブファイル名（データのみのファイル名）
        /// </summary>
        [DataMember(IsRequired = true)]
        public string ArchiveFileName { get; set; }

        /// <summary>
        /// アーカイブデータのサイズ
        /// </summary>
        [DataMember(IsRequired = true)]
        public long ArchiveDataSize { get; set; }
    }
}
