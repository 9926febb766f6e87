/*
 * SQL for DataCountLogBean's table. It can select all rows, the row matching @table_type and @ymd,
 * or every row for one @ymd.
 */
using System;
using System.Linq;

namespace Bravolia.Audit.DB
{
    class QueryDataLogCount
    {
        public static string TableName = DBQueryUtil.getTableName(typeof(DataCountLogBean));
        static string colStr = DBQueryUtil.getPropertyStr(typeof(DataCountLogBean), "");
        public static String SelectAll = "select " + colStr + " from " + TableName;
        public static String SelectByPrimaryKey = SelectAll + " where table_type=@table_type and ymd=@ymd";
        public static String SelectByDate = SelectAll + " where ymd=@ymd";
    }
}
