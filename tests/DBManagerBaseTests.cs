/*
 * Runs DBManagerBase against a live PostgreSQL database. It checks that server errors reach
 * callers as FailDBControleException carrying the SQL state, and that cancelSQL stops a statement
 * running on another thread. The nested DB only supplies a connection built from ConnectionStr,
 * which DataRegisterTests also reads for host and credentials.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Xunit;

namespace Security.Tests
{
    public class DBManagerBaseTests
    {
        // .ci/run が作るテスト用DB（VAUDIT_TEST_DB で変えられる）
        public static readonly string ConnectionStr = Environment.GetEnvironmentVariable("VAUDIT_TEST_DB")
            ?? "Host=127.0.0.1;Port=5432;Username=vaudit;Password=vaudit;Database=vaudit;Command Timeout=0";

        private class DB : DBManagerBase
        {
            public DB() : base(createConnection(ConnectionStr)) { }
        }

        [Fact]
        public void UniqueViolationSurfacesWithSqlState()
        {
            using (var db = new DB())
            {
                db.beginTransaction();
                // A temp table belongs to this session. Creating it inside the transaction lets
                // the rollback remove it, and the to_regclass query below confirms it is gone.
                db.execCommand("create temp table t_unique(id int primary key, name text); insert into t_unique values (1, 'a');");
                // Inserting id 1 a second time breaks the primary key.
                var e = Assert.Throws<FailDBControleException>(() => db.execCommand("insert into t_unique values (@id, @name)",
                    db.createDbParameter(DbType.Int32, "id", 1), db.createDbParameter(DbType.String, "name", null)));
                Assert.Equal(FailDBControleException.UNIQUE_VIOLATION, e.ErrorCode);
                db.Rollback();
                using (var reader = db.execQueryST("select to_regclass('t_unique') is null"))
                {
                    Assert.True(reader.Read() && reader.GetBoolean(0));
                }
            }
        }

        [Fact]
        public void CancelSqlStopsRunningStatement()
        {
            using (var db = new DB())
            {
                // The id set before the statement is what cancelSQL uses to find it from another
                // thread.
                db.setCancelId("test-cancel");
                var watch = Stopwatch.StartNew();
                Task running = Task.Run(() => db.execCommand("select pg_sleep(30)"));
                Thread.Sleep(1000);
                DBManagerBase.cancelSQL("test-cancel");
                // Task.Wait wraps the failure in AggregateException, and the inner exception must
                // carry the query-canceled state. Finishing well under 20 s shows that the 30 s
                // sleep was cut short.
                var e = Assert.Throws<AggregateException>(() => running.Wait(TimeSpan.FromSeconds(20)));
                Assert.Equal(FailDBControleException.QUERY_CANCELED, ((FailDBControleException)e.InnerException).ErrorCode);
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20));
            }
        }
    }
}
