/*
 * Select-all and row-count SQL for AttackDetectionDetailsBean's table. The name comes from
 * getTableName(Type), so the bean must not declare a table-name suffix.
 */
namespace Bravolia.Audit.DB
{
    public class QueryAttackDetectionDetails
    {
        public static string TableName = DBQueryUtil.getTableName(typeof(AttackDetectionDetailsBean));
        static string colStr = DBQueryUtil.getPropertyStr(typeof(AttackDetectionDetailsBean), "");
        public static string select = "select " + colStr + " from " + TableName;
        public static string count = "select count(detect_id) from " + TableName;
    }
}
