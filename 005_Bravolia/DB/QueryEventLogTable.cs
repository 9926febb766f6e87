/*
 * Table numbers and SQL for the EventLogTableBean bookkeeping table. A table number is an
 * eight-digit yyyyMMdd value, so numeric order is date order, and comparisons such as
 * table_number<=@table_number select older tables. The static strings filter rows by table_type,
 * data_status and these numbers.
 */
using System;
using System.Linq;

namespace Bravolia.Audit.DB
{
    public class QueryEventLogTable
    {
        /// <summary>
        /// Uses the day that EventLogUtil.getReferenceDay derives from start_date and dow, so every
        /// date mapping to the same reference day yields the same number.
        /// </summary>
        public static int createTableNumber(DateTime start_date, DayOfWeek dow)
        {
            return int.Parse(EventLogUtil.getReferenceDay(start_date, dow).ToString("yyyyMMdd"));
        }

        public static int createTableNumberCurrent(DateTime current_date)
        {
            // Uses the given date as it is.
            return int.Parse(current_date.ToString("yyyyMMdd"));
        }

        public static String getUpdateStatusToRecEndSQL(String table_type, int table_number)
        {
            // Format slots are {0} for the table name, {1} for table_type with single quotes
            // doubled, {2} for the number and {3} for the new status. For example, type x and
            // number 5 give: update <table> set data_status=101 where table_type='x' and
            // table_number<5 and data_status=100
            return String.Format("update {0} set data_status={3} where table_type='{1}' and table_number<{2} and data_status=" + 100.ToString(), QueryEventLogTable.TableName, table_type == null ? null : table_type.Replace("'", "''"), table_number, 101);
        }

        public static string TableName = DBQueryUtil.getTableName(typeof(EventLogTableBean));
        static string colStr = DBQueryUtil.getPropertyStr(typeof(EventLogTableBean), "");
        public static String SelectAll = "select " + colStr + " from " + TableName;
        // ログ追加中は、statusは0から
        public static String SelectByActive = SelectAll + " where data_status>" + ((int)EventLogTableDataStatus.Unused).ToString() + " order by start_date";
        public static String SelectByActiveTableType = SelectAll + " where table_type=@table_type and data_status>" + ((int)EventLogTableDataStatus.Unused).ToString() + " order by start_date";
        public static String SelectByPrimaryKey = SelectAll + " where table_type=@table_type and table_number=@table_number";
        public static String SelectToBackup = SelectAll + " where data_status=@data_status and table_number<=@table_number order by table_number";
        public static String SelectToArc = SelectAll + " where data_status=@data_status and arc_flag<=@arc_flag and table_number<=@table_number order by table_number";
        /// <summary>
        /// Returns only the table numbers of the given type whose status is at most 201, lowest
        /// number first.
        /// </summary>
        public static String SelectToUpdate = "select table_number from " + TableName + " where table_type=@table_type and data_status<=" + 201.ToString() + " order by table_number";
        public static String SelectStatusByTableType = "select data_status, table_number from " + TableName + " where table_type=@table_type order by table_number";
        public static String UpdateMonitorStatusByPrimaryKey = "update " + TableName + " set monitoring_data_status=@monitoring_data_status where table_type=@table_type and table_number=@table_number";
    }
}
