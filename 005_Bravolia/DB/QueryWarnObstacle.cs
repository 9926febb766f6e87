/*
 * Select-all SQL for WarnObstacleBean's table, with the column list taken from the bean's mapping.
 */
using System;
using System.Linq;

namespace Bravolia.Audit.DB
{
    class QueryWarnObstacle
    {
        public static string TableName = DBQueryUtil.getTableName(typeof(WarnObstacleBean));
        static string colStr = DBQueryUtil.getPropertyStr(typeof(WarnObstacleBean), "");
        public static String SelectAll = "select " + colStr + " from " + TableName;
    }
}
