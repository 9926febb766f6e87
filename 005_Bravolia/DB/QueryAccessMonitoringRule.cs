/*
 * SQL text and table and column names for the access-monitoring and Windows logon tables. Table
 * names and column lists come from DBQueryUtil applied to row types and are computed once in
 * static initializers. Parameterized statements use @-named parameters that the caller binds.
 */
using System.Linq;

namespace Bravolia.Audit.DB
{
    // アクセス監視の集中監視検知用SQLクエリ
    public class QueryMonitoringDetection
    {
        /// <summary>
        /// Format string in which {0} is the table name, used for the table, for its primary key
        /// over table_type, id and history_id, and for indexes on rule_id and time_created.
        /// </summary>
        public const string CreateTable = "create table {0}( table_type varchar(128) NOT NULL, id bigint NOT NULL, history_id bigint NOT NULL, rule_id varchar(36) NOT NULL, time_created timestamp without time zone NOT NULL, CONSTRAINT {0}_pkey PRIMARY KEY (table_type,id,history_id))WITH (OIDS=FALSE);CREATE INDEX {0}_rule_id ON {0}(rule_id);CREATE INDEX {0}_time_created ON {0}(time_created);";

        public const string DropTable = @"drop table {0};";

        private static string colStr = DBQueryUtil.getPropertyStr(typeof(MonitoringDetection), "");
    }


    public class QueryAccessMonitoringRule
    {

        public QueryAccessMonitoringRule() { }

        public static string TableName = DBQueryUtil.getTableName(typeof(AccessMonitoringRuleEditOnly));
        private static string colStr = DBQueryUtil.getPropertyStr(typeof(AccessMonitoringRuleEditOnly), "");

        /// <summary>
        /// Static fields initialize in textual order, so TableName and colStr must stay above this
        /// line; if moved below it, they would still be null when the string is built.
        /// </summary>
        public static string select = "select " + colStr + " from " + TableName;

    }

    public class QueryAccessMonitoringRuleLog
    {

        public static string getColStr(string header)
        {
            return DBQueryUtil.getPropertyStr(typeof(AccessMonitoringRuleLog), header);
        }
        public QueryAccessMonitoringRuleLog() { }

        public static string TableName = DBQueryUtil.getTableName(typeof(AccessMonitoringRuleLog));
        private static string colStr = DBQueryUtil.getPropertyStr(typeof(AccessMonitoringRuleLog), "");

        public static string select = "select " + colStr + " from " + TableName;

    }

    public class QueryWinLogon
    {

        public QueryWinLogon() { }

        public static string TableName = DBQueryUtil.getTableName(typeof(WinLogon));
        private static string colStr = DBQueryUtil.getPropertyStr(typeof(WinLogon), "");

        public static string SelectAll = "select " + colStr + " from " + TableName;
        /// <summary>
        /// Newest logon from an address before the given time, newest first. SelectAtGetHost2 is
        /// its counterpart, returning logons after the time in ascending order. Both bounds are
        /// strict, so a row exactly at the time matches neither query.
        /// </summary>
        public static string SelectAtGetHost = SelectAll + " where ip_address=@ip_address and time_created<@time_created order by time_created desc";
        public static string SelectAtGetHost2 = SelectAll + " where ip_address=@ip_address and time_created>@time_created order by time_created";

        /// <summary>
        /// Within the time range, numbers each address's rows newest first and deletes all rows
        /// except row 1. Example: rows for one address at 10:00, 11:00 and 12:00 leave only 12:00.
        /// </summary>
        public static string DeleteOldData = "DELETE FROM win_logon WHERE id IN ( SELECT id FROM ( SELECT id, row_number() OVER w as rnum FROM win_logon WHERE time_created between @del_start_time and @del_end_time  WINDOW w AS ( PARTITION BY ip_address ORDER BY time_created desc) ) t WHERE t.rnum > 1 )";
        public static string DeleteByDate = "delete from win_logon where time_created < @border";
        public static string DeleteByDateLimit = "delete from win_logon where id in (select id from win_logon where time_created < @border limit @limit)";
    }

}
