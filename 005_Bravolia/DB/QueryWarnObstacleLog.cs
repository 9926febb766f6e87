/*
 * Select-all SQL for WarnObstacleLogBean's table. Count returns one row per level in
 * warn_obstacle, with that level's row count as num.
 */
using System;
using System.Linq;

namespace Bravolia.Audit.DB
{
    class QueryWarnObstacleLog
    {
        public static string TableName = DBQueryUtil.getTableName(typeof(WarnObstacleLogBean));
        static string colStr = DBQueryUtil.getPropertyStr(typeof(WarnObstacleLogBean), "");
        public static String SelectAll = "select " + colStr + " from " + TableName;
        public static String Count = "select level, count(id) num from warn_obstacle group by level";
    }
}
