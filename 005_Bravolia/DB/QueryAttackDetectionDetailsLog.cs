/*
 * Select, count and delete SQL for AttackDetectionDetailsLogBean's table, built once when the
 * class initializes. delete removes the rows matching the @detect_id parameter.
 */
namespace Bravolia.Audit.DB
{
    public class QueryAttackDetectionDetailsLog
    {
        public static string TableName = DBQueryUtil.getTableName(typeof(AttackDetectionDetailsLogBean));
        static string colStr = DBQueryUtil.getPropertyStr(typeof(AttackDetectionDetailsLogBean), "");
        public static string select = "select " + colStr + " from " + TableName;
        public static string count = "select count(detect_id) from " + TableName;
        public static string delete = "delete from " + TableName + " where detect_id=@detect_id";
    }
}
