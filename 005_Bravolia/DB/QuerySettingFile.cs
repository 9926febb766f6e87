/*
 * Select-all SQL for the SettingFiles table, built once from its column mapping when the class
 * initializes.
 */
using System;
using System.Linq;

namespace Bravolia.Audit.DB
{
    public class QuerySettingFile
    {
        public static string TableName = DBQueryUtil.getTableName(typeof(SettingFiles));
        static string colStr = DBQueryUtil.getPropertyStr(typeof(SettingFiles), "");
        public static String SelectAll = "select " + colStr + " from " + TableName;
    }
}
