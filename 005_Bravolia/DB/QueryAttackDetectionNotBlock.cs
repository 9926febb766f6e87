/*
 * Select-all and count SQL for AttackDetectionNotBlockBean's table. Rows here are counted on
 * ip_address.
 */
namespace Bravolia.Audit.DB
{
    public class QueryAttackDetectionNotBlock
    {
        public static string TableName = DBQueryUtil.getTableName(typeof(AttackDetectionNotBlockBean));
        static string colStr = DBQueryUtil.getPropertyStr(typeof(AttackDetectionNotBlockBean), "");
        public static string select = "select " + colStr + " from " + TableName;
        public static string count = "select count(ip_address) from " + TableName;
    }
}
