/*
 * SQL texts for AttackDetectionBean's table, built once in the static initializer from the bean's
 * mapping. CountOfBlockStatus leaves {0} to be filled by String.Format with a block status value.
 */
namespace Bravolia.Audit.DB
{
    public class QueryAttackDetection
    {
        public static string TableName = DBQueryUtil.getTableName(typeof(AttackDetectionBean));
        static string colStr = DBQueryUtil.getPropertyStr(typeof(AttackDetectionBean), "");
        public static string select = "select " + colStr + " from " + TableName;
        public static string count = "select count(detect_id) from " + TableName;
        public static string CountOfBlockStatus = "select count(detect_id) from " + TableName + " where block_status={0}";
    }
}
