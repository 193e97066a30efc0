using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Diagnostics;
using NLog;

namespace Nordetia.Repository
{
    /// <summary>
    /// Sets <c>PRAGMA busy_timeout</c> on every SQLite connection right after
    /// it opens, so a busy database is waited on instead of failing with
    /// SQLITE_BUSY (code 5). In-memory databases are skipped.
    /// </summary>
    internal sealed class SqlitePragmaConnectionInterceptor : DbConnectionInterceptor
    {
        /// <summary>
        /// 60000 ms is 60 seconds, which matches the connection and command timeouts set in
        /// DbContextFactory.
        /// </summary>
        public const int BusyTimeoutMs = 60000;

        /// <summary>
        /// One stateless instance is shared by all contexts; the private constructor stops other
        /// instances from being created.
        /// </summary>
        public static readonly SqlitePragmaConnectionInterceptor Instance = new SqlitePragmaConnectionInterceptor();

        private SqlitePragmaConnectionInterceptor()
        {
        }

        public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
        {
            ApplyPragmas(connection);
        }

        public override Task ConnectionOpenedAsync(
            DbConnection connection,
            ConnectionEndEventData eventData,
            CancellationToken cancellationToken = default)
        {
            ApplyPragmas(connection);
            return Task.CompletedTask;
        }

        internal static void ApplyPragmas(DbConnection connection)
        {
            // Connections from other ADO.NET providers pass through untouched.
            if (!(connection is SqliteConnection sqliteConnection)) return;
            if (string.Equals(sqliteConnection.DataSource, ":memory:", System.StringComparison.OrdinalIgnoreCase)) return;

            try
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = "PRAGMA busy_timeout=" + BusyTimeoutMs;
                    command.ExecuteNonQuery();
                }
            }
            catch (System.Exception ex)
            {
                LogManager.GetCurrentClassLogger().Warn(
                    ex,
                    "SQLite pragma failed on open ({0}); continuing",
                    sqliteConnection.DataSource);
            }
        }
    }
}
