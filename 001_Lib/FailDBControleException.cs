/*
 * Signals a failed database operation and carries the SQLSTATE of the PostgresException inside it;
 * the constants are codes that callers compare against ErrorCode.
 */
using System;
using Npgsql;

namespace Common
{
    /// <summary>
    /// DB操作の失敗。ErrorCode は PostgreSQL の SQLSTATE（PostgreSQLのエラーでなければ空文字）
    /// </summary>
    public class FailDBControleException : Exception
    {
        public const string UNIQUE_VIOLATION = "23505";
        public const string TABLE_NOT_FOUND = "42P01";
        public const string TABLE_ALREADY_EXISTS = "42P07";
        public const string OBJECT_ALREADY_EXISTS = "42710";
        public const string OBJECT_NOT_FOUND = "42704";
        public const string QUERY_CANCELED = "57014";
        public const string INVALID_NAME = "42602";
        public const string SYSTEM_ERROR = "58000";
        public const string IO_ERROR = "58030";

        public string ErrorCode { get; private set; }

        /// <summary>エラーになった件数目など、呼び出し元が付ける番号</summary>
        public long Number { get; set; }

        public FailDBControleException(string message, Exception inner)
            : base(message, inner)
        {
            // The code comes from a direct PostgresException inner, or is copied from an inner
            // FailDBControleException so that rewrapping keeps it. Any other inner exception, or
            // null, gives "". Example: a canceled query arriving as a PostgresException with 57014
            // gives ErrorCode equal to QUERY_CANCELED.
            if (inner is PostgresException) ErrorCode = ((PostgresException)inner).SqlState;
            else if (inner is FailDBControleException) ErrorCode = ((FailDBControleException)inner).ErrorCode;
            else ErrorCode = "";
        }
    }
}
