/*
 * Row class for a size report. GetTableSize lists each ordinary table and each TOAST table in the
 * public schema with its estimated row count and its table and index sizes in bytes. reltuples is
 * a float, hence Single, and the sizes are bigint, hence Int64. The query's aliases match the
 * property names, which DBEnumrator needs in order to map the columns.
 */
using System;
using System.Linq;

namespace Bravolia.Audit.DB
{
    [DBTable("pg_class")]
    public class AnalyzeTableSize
    {
        internal const String GetTableSize = "SELECT relname as table_name, reltuples as record_num, pg_table_size(oid) as table_size, pg_indexes_size(oid) as index_size FROM pg_class WHERE relnamespace = (SELECT oid FROM pg_namespace WHERE nspname='public') and relkind in ('r', 't')";

        [DBColumn(System.Data.DbType.String)]
        public String table_name { get; set; }
        [DBColumn(System.Data.DbType.Single)]
        public float record_num { get; set; }
        [DBColumn(System.Data.DbType.Int64)]
        public long table_size { get; set; }
        [DBColumn(System.Data.DbType.Int64)]
        public long index_size { get; set; }
    }
}
