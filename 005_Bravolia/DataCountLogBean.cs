/*
 * Holds one row of the data_count_log table, mapped both as a data contract and through
 * DBTable/DBColumn: a table type, a day stored as an integer, and counts of successful and failed
 * registrations.
 */
using System;
using System.Runtime.Serialization;

using Bravolia.Audit.DB;

namespace Bravolia.Audit
{
    /// <summary>
    /// data_count_logテーブルのvo情報です
    /// </summary>
    [Serializable()]
    [DataContract(Namespace = "Bravolia.Audit", Name = "DataCountLog")]
    [DBTable("data_count_log")]
    public class DataCountLogBean
    {
        /// <summary>テーブル種別</summary>
        [DataMember(IsRequired = true)]
        [DBColumn(System.Data.DbType.String)]
        public string table_type { get; set; }

        /// <summary>年月日</summary>
        [DataMember(IsRequired = true)]
        [DBColumn(System.Data.DbType.Int32)]
        public int ymd { get; set; }

        /// <summary>正常登録件数</summary>
        [DataMember(IsRequired = true)]
        [DBColumn(System.Data.DbType.Int32)]
        public int count_success { get; set; }

        /// <summary>異常登録件数</summary>
        [DataMember(IsRequired = true)]
        [DBColumn(System.Data.DbType.Int32)]
        public int count_failure { get; set; }

        public void setYMD(DateTime date)
        {
            // Keeps ymd in the same integer form that convYMD produces, so rows written through
            // this method compare directly with values from convYMD.
            this.ymd = convYMD(date);
        }

        /// <summary>
        /// Formats the date as four-digit year, two-digit month and two-digit day, then parses that
        /// text, so the result always has eight digits and sorts in date order; the time of day is
        /// dropped.
        /// </summary>
        public static int convYMD(DateTime date)
        {
            return int.Parse(date.ToString("yyyyMMdd"));
        }
    }
}
