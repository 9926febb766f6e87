/*
 * Wraps one ADO.NET DbProviderFactory in a single process-wide instance and hands out unopened
 * connections, connection-string builders and parameters from it. Callers get the instance through
 * getManager, then build a connection either from a builder or from a raw connection string.
 */
using System.Data.Common;

namespace DBConnection
{
    /// <summary>
    /// DBへの接続を一元管理する
    /// </summary>
    public class ConnectionManager
    {
        /// <summary>
        /// Shared by all callers and created on the first getManager call.
        /// </summary>
        private static ConnectionManager mgr;

        private DbProviderFactory factory = null;

        /// <summary>
        /// SQLServer, Oracle, DB2, OraDB10g_home1など
        /// </summary>
        /// <param name="providerInvariantName"></param>
        private ConnectionManager(string providerInvariantName)
        {
            factory = DbProviderFactories.GetFactory(providerInvariantName);
        }

        public static ConnectionManager getManager(string providerInvariantName)
        {
            // Only the first call's provider name is used; later calls return the same instance
            // whatever name they pass.
            if (mgr == null)
                mgr = new ConnectionManager(providerInvariantName);
            return mgr;
        }

        public DbConnectionStringBuilder getBuilder()
        {
            return factory.CreateConnectionStringBuilder();
        }

        public DbConnection getConnection(DbConnectionStringBuilder config)
        {
            // A null builder or string yields null rather than a connection; a returned connection
            // has not been opened.
            if (config == null) return null;

            DbConnection connection = factory.CreateConnection();
            connection.ConnectionString = config.ToString();
            return connection;
        }

        public DbConnection getConnection(string str)
        {
            if (str == null) return null;

            DbConnection connection = factory.CreateConnection();
            connection.ConnectionString = str;
            return connection;
        }

        #region for Registry Setting

        public void releaseConnection(DbConnection conn)
        {
            // Only closes the connection; it does not dispose it.
            conn.Close();
        }

        public DbParameter createDbParameter()
        {
            return factory.CreateParameter();
        }

        #endregion

    }
}
