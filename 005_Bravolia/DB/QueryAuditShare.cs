/*
 * SQL templates for share-access audit tables whose names are supplied at run time, with each {0}
 * replaced by a table name through String.Format. A table is created with CreateTable, given five
 * text-search indexes from either the pgroonga variant or one of the pg_bigm variants, and removed
 * with DropTable. DropFTSIndex drops those five indexes using the names listed in FTSIndexName,
 * which all variants share.
 */
using System;
using System.Linq;

namespace Bravolia.Audit.DB
{
    public class QueryAuditShare
    {
        /// <summary>
        /// Returns the ShareContentAccess column list with each name prefixed; for example, header
        /// s. gives s.&lt;col1&gt;, s.&lt;col2&gt; and so on.
        /// </summary>
        public static String getColStr(String header)
        {
            return DBQueryUtil.getPropertyStr(typeof(ShareContentAccess), header);
        }

        public static readonly String[] FTSIndexName = new String[] 
        {
            "{0}_ip", "{0}_user_name", "{0}_domain_name", "{0}_group_names"
            , "{0}_path"
        };

        /// <summary>
        /// Besides the primary key, the table gets a unique index on (time_created,
        /// event_record_id), plain indexes on time_created and keywords, and a GIN index over
        /// splitAL applied to access_list. Every index name is derived from the table name, since
        /// PostgreSQL index names must be unique within a schema.
        /// </summary>
        public const String CreateTable = "create table {0}( id serial NOT NULL, time_created timestamp without time zone NOT NULL, event_record_id bigint NOT NULL, level integer, keywords bigint, subject_user_sid varchar(128) NOT NULL, subject_user_name varchar(256) NOT NULL, subject_domain_name varchar(512), subject_logon_id varchar(128), object_type varchar(36), ip_address varchar(256), ip_port varchar(12), share_name varchar(128), share_local_path text, relative_target_name text, access_list text, access_reason text, access_mask integer, subject_group_names text, CONSTRAINT {0}_pkey PRIMARY KEY (id))WITH (OIDS=FALSE);CREATE UNIQUE INDEX {0}_evlog ON {0} (time_created, event_record_id);CREATE INDEX {0}_created ON {0}(time_created);CREATE INDEX {0}_access_list ON {0} USING gin(splitAL(access_list::text));CREATE INDEX {0}_keywords ON {0}(keywords);";
        // pgroongaインデックス作成
        public const String CreatePGRIndex = "CREATE INDEX {0}_ip ON {0} USING pgroonga (lower(ip_address)) WITH (tokenizer='TokenBigramSplitSymbolAlphaDigit', normalizer='');CREATE INDEX {0}_user_name ON {0} USING pgroonga (lower(subject_user_name)) WITH (tokenizer='TokenBigramSplitSymbolAlphaDigit', normalizer='');CREATE INDEX {0}_domain_name ON {0} USING pgroonga (lower(subject_domain_name)) WITH (tokenizer='TokenBigramSplitSymbolAlphaDigit', normalizer='');CREATE INDEX {0}_group_names ON {0} USING pgroonga (lower(subject_group_names)) WITH (tokenizer='TokenBigramSplitSymbolAlphaDigit', normalizer='');CREATE INDEX {0}_path ON {0} USING pgroonga (lower(pathcombine(share_name,relative_target_name))) WITH (tokenizer='TokenBigramSplitSymbolAlphaDigit', normalizer='');";
        // gin_bigmインデックス作成
        public const String CreateGINIndex = "CREATE INDEX {0}_ip ON {0} USING GIN (lower(ip_address) gin_bigm_ops);CREATE INDEX {0}_user_name ON {0} USING GIN (lower(subject_user_name) gin_bigm_ops);CREATE INDEX {0}_domain_name ON {0} USING GIN (lower(subject_domain_name) gin_bigm_ops);CREATE INDEX {0}_group_names ON {0} USING GIN (lower(subject_group_names) gin_bigm_ops);CREATE INDEX {0}_path ON {0} USING GIN (lower(conv_for_bigm(pathcombine(share_name,relative_target_name))) gin_bigm_ops);";
        /// <summary>
        /// Builds the same five gin_bigm_ops indexes as CreateGINIndex, except that the path index
        /// uses the lowercased combined path directly, without conv_for_bigm. All these indexes are
        /// on lowercased expressions, so a search must apply the same expression to use them.
        /// </summary>
        public const String CreateGINIndexNoCheck = "CREATE INDEX {0}_ip ON {0} USING GIN (lower(ip_address) gin_bigm_ops);CREATE INDEX {0}_user_name ON {0} USING GIN (lower(subject_user_name) gin_bigm_ops);CREATE INDEX {0}_domain_name ON {0} USING GIN (lower(subject_domain_name) gin_bigm_ops);CREATE INDEX {0}_group_names ON {0} USING GIN (lower(subject_group_names) gin_bigm_ops);CREATE INDEX {0}_path ON {0} USING GIN (lower(pathcombine(share_name,relative_target_name)) gin_bigm_ops);";

        public const String DropTable = "drop table {0};";

        // pgroonga共通
        public const String DropFTSIndex = "DROP INDEX {0}_ip;DROP INDEX {0}_user_name;DROP INDEX {0}_domain_name;DROP INDEX {0}_group_names;DROP INDEX {0}_path;";

        /// <summary>
        /// Static initializers run in textual order, so colStr must stay above SelectAll; otherwise
        /// SelectAll would be built while colStr is still null.
        /// </summary>
        static String colStr = DBQueryUtil.getPropertyStr(typeof(ShareContentAccess), "");
        public static String SelectAll = "select " + colStr + " from {0}";

        /// <summary>
        /// Export query with Japanese column labels. It truncates the time to whole seconds and
        /// joins share_name, from its fourth character on, to relative_target_name with a
        /// backslash. It also joins user and domain as user@domain, trims commas from both ends of
        /// the group names, and turns access_list and keywords into text through code2text and
        /// keywords2text.
        /// </summary>
        public static String Copy = "SELECT date_trunc('second', time_created) AS \"操作日時\", SUBSTR(share_name, 4) || '\\' || relative_target_name AS \"パス\", subject_user_name || '@' ||subject_domain_name AS \"アカウントID\", btrim(subject_group_names, ',') AS \"グループID\", ip_address AS \"接続元\", code2text(access_list) AS \"操作内容\", keywords2text(keywords) AS \"操作結果\" FROM {0}";
        /// <summary>
        /// Same columns and labels as Copy, but access_list and keywords are output as stored.
        /// </summary>
        public static String CopyNoConv = "SELECT date_trunc('second', time_created) AS \"操作日時\", SUBSTR(share_name, 4) || '\\' || relative_target_name AS \"パス\", subject_user_name || '@' ||subject_domain_name AS \"アカウントID\", btrim(subject_group_names, ',') AS \"グループID\", ip_address AS \"接続元\", access_list AS \"操作内容\", keywords AS \"操作結果\" FROM {0}";
    }
}
