/*
 * Wraps one Npgsql connection per owning instance, opening it lazily and routing every command
 * through run. Instances built from another manager reuse its connection and keep their
 * transaction on the owner, so begin, commit and rollback from any of them act on one transaction.
 * run records the running command in a field read by the static cancelSQL, and it hooks CurrentCTS
 * so that cancelling the token cancels the command. A DbException from execution becomes a
 * FailDBControleException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using Npgsql;

namespace Common
{
    /// <summary>
    /// PostgreSQL（Npgsql）への接続。1インスタンス1接続で、接続は初めて使うときに開く。
    /// 実行中のSQLは setCancelId で付けたIDで cancelSQL から取り消せる（取り消されたSQLは ErrorCode 57014）
    /// </summary>
    public class DBManagerBase : IDisposable
    {
        /// <summary>
        /// Read only by the parameterless constructor, so setConnectionStr must run before such
        /// instances are created.
        /// </summary>
        private static string connectionStr = null;
        /// <summary>
        /// Maps cancel IDs to instances, and also serves as the lock for every instance's
        /// runningCommand.
        /// </summary>
        private static readonly Dictionary<string, DBManagerBase> cancelTargets = new Dictionary<string, DBManagerBase>();

        private readonly DbConnection connection;
        /// <summary>接続とトランザクションを持つ側（自分で接続を持つときは自分）</summary>
        private readonly DBManagerBase owner;
        private DbTransaction transaction = null;
        private DbCommand runningCommand = null;
        private string cancelId = null;

        public CancellationTokenSource CurrentCTS { get; set; }

        /// <summary>引数なしのコンストラクタが使う接続文字列を設定する</summary>
        public static void setConnectionStr(string connStr)
        {
            connectionStr = connStr;
        }

        /// <summary>プールにある接続を捨てる（PostgreSQL を起動し直した後は新しく接続する）</summary>
        public static void clearPool()
        {
            NpgsqlConnection.ClearAllPools();
        }

        public static DbConnection createConnection(string connStr)
        {
            return new NpgsqlConnection(connStr);
        }

        protected DBManagerBase()
            : this(createConnection(connectionStr))
        {
        }

        protected DBManagerBase(DbConnection connection)
        {
            this.connection = connection;
            this.owner = this;
        }

        /// <summary>mgr の接続とトランザクションを共有する</summary>
        protected DBManagerBase(DBManagerBase mgr)
        {
            this.connection = mgr.connection;
            // owner is copied from mgr.owner rather than taken as mgr, so a chain of sharing
            // instances still points at the instance that created the connection.
            this.owner = mgr.owner;
        }

        public DbConnection getConnection()
        {
            // Only a Closed connection is opened; any other state is returned as it is.
            if (connection.State == ConnectionState.Closed)
            {
                try
                {
                    connection.Open();
                }
                catch (DbException e)
                {
                    throw new FailDBControleException("DBに接続できません", e);
                }
            }
            return connection;
        }

        public int execCommand(DbCommand cmd)
        {
            return run(cmd, c => c.ExecuteNonQuery());
        }

        public int execCommand(string sql, params DbParameter[] prms)
        {
            // A blank SQL string returns 0 without opening the connection.
            if (string.IsNullOrWhiteSpace(sql)) return 0;
            return execCommand(createCommand(sql, prms));
        }

        public DbDataReader execQueryST(string sql, params DbParameter[] prms)
        {
            // The reader is returned still open, and the caller disposes it. runningCommand is
            // cleared as soon as ExecuteReader returns, so cancelSQL cannot reach a command whose
            // rows are still being read.
            return run(createCommand(sql, prms), c => c.ExecuteReader());
        }

        private DbCommand createCommand(string sql, DbParameter[] prms)
        {
            DbCommand cmd = getConnection().CreateCommand();
            cmd.CommandText = sql;
            if (prms != null) cmd.Parameters.AddRange(prms);
            return cmd;
        }

        private T run<T>(DbCommand cmd, Func<DbCommand, T> exec)
        {
            lock (cancelTargets)
            {
                runningCommand = cmd;
            }
            // CurrentCTS is read once, so changing it during execution does not affect this
            // command.
            CancellationTokenSource cts = CurrentCTS;
            try
            {
                // With no token source, a default registration is disposed, which does nothing.
                // Otherwise cancelling the token calls cmd.Cancel until the registration is
                // disposed after exec.
                using (cts == null ? default(CancellationTokenRegistration) : cts.Token.Register(cmd.Cancel))
                {
                    return exec(cmd);
                }
            }
            catch (DbException e)
            {
                throw new FailDBControleException(e.Message, e);
            }
            finally
            {
                lock (cancelTargets)
                {
                    runningCommand = null;
                }
            }
        }

        /// <summary>パラメータを作る（名前は@なしでもよい。列挙型は数値、nullはDBNullにする）</summary>
        public DbParameter createDbParameter(DbType type, string name, object value)
        {
            NpgsqlParameter prm = new NpgsqlParameter();
            prm.ParameterName = name;
            prm.DbType = type;
            // Example: an enum member with value 2 is stored as the int 2.
            if (value is Enum) value = Convert.ToInt32(value);
            prm.Value = value ?? DBNull.Value;
            return prm;
        }

        public void beginTransaction()
        {
            owner.transaction = getConnection().BeginTransaction();
        }

        public void commitTransaction()
        {
            try
            {
                owner.transaction.Commit();
            }
            catch (DbException e)
            {
                throw new FailDBControleException(e.Message, e);
            }
            finally
            {
                // The transaction is cleared even when Commit fails, so a later Rollback does
                // nothing.
                owner.transaction = null;
            }
        }

        public void Rollback()
        {
            if (owner.transaction == null) return;
            owner.transaction.Rollback();
            owner.transaction = null;
        }

        /// <summary>このインスタンスで実行するSQLに取り消し用のIDを付ける（nullで外す）</summary>
        public void setCancelId(string id)
        {
            lock (cancelTargets)
            {
                // Each instance holds at most one ID, and a new ID replaces its old entry. An ID
                // already held by another instance is taken over by this one.
                if (cancelId != null) cancelTargets.Remove(cancelId);
                cancelId = id;
                if (id != null) cancelTargets[id] = this;
            }
        }

        /// <summary>IDを付けたインスタンスで実行中のSQLを取り消す</summary>
        public static void cancelSQL(string cancelId)
        {
            DbCommand cmd = null;
            lock (cancelTargets)
            {
                DBManagerBase target;
                if (cancelId != null && cancelTargets.TryGetValue(cancelId, out target)) cmd = target.runningCommand;
            }
            // Cancel is called after the lock is released.
            if (cmd != null) cmd.Cancel();
        }

        public void Dispose()
        {
            setCancelId(null);
            // An instance sharing another's connection only drops its cancel ID; the connection
            // and any open transaction stay with the owner.
            if (owner != this) return;
            // An uncommitted transaction is rolled back before the connection is disposed.
            if (transaction != null && connection.State == ConnectionState.Open) Rollback();
            connection.Dispose();
        }
    }
}
