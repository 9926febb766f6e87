/*
 * SQL texts for AttackDetectionLogBean's table, all built once when the class initializes.
 */
namespace Bravolia.Audit.DB
{
    public class QueryAttackDetectionLog
    {
        public static string TableName = DBQueryUtil.getTableName(typeof(AttackDetectionLogBean));
        static string colStr = DBQueryUtil.getPropertyStr(typeof(AttackDetectionLogBean), "");
        public static string select = "select " + colStr + " from " + TableName;
        public static string count = "select count(detect_id) from " + TableName;
        /// <summary>
        /// The inner select is limited first, so counting stops at {0} rows; with {0} set to 1000,
        /// the result is at most 1000.
        /// </summary>
        public static string countLimit = "select count(tmp.detect_id) from (select detect_id from " + TableName + " limit {0}) tmp";
        public static string CountOfBlockStatus = "select count(detect_id) from " + TableName + " where block_status={0}";
        /// <summary>
        /// The Block value is embedded as its integer, so only rows with any other block_status are
        /// selected.
        /// </summary>
        public static string selectNotBlock = "select " + colStr + " from " + TableName + " where block_status<>" + ((int)AttackDetectionBlockStatus.Block).ToString();
        public static string delete = "delete from " + TableName + " where detect_id=@detect_id";
    }
}
