/*
 * Builds EF Core contexts for two SQLite files kept in one folder: the main library database and
 * the thumbnail database. CreateDbContext needs DbFolderPath set first. It builds SQLite options
 * once per context type, caches them in a field, and returns a fresh context over those options on
 * each call. ClearCachedOptions drops both cached option sets, so the next call rebuilds them from
 * the current path. EnsureDatabaseFilesAreWritable clears read-only flags on each database file
 * and its SQLite side files, logging and swallowing any failure.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using NLog;
using Zejji.Entity;

namespace Nordetia.Repository
{
    public class DbContextFactory : IDbContextFactory
    {
        /// <summary>
        /// Cached per context type; this stays null until the first CreateDbContext for that type,
        /// or after ClearCachedOptions.
        /// </summary>
        private DbContextOptions<NordetiaDataContext> nordetiaDbContextOptions;
        private DbContextOptions<ThumbsDataContext> thumbsDbContextOptions;

        /// <summary>
        /// Folder holding both database files. CreateDbContext throws if it is null, while
        /// EnsureDatabaseFilesAreWritable returns quietly if it is null or empty.
        /// </summary>
        public string DbFolderPath { get; set; }
        public const string NORDETIA_DB_NAME = "nordetia.db";
        public const string NORDETIA_THUMBS_DB_NAME = "ttpthumbs.db";

        /// <summary>
        /// Clears the read-only attribute from the SQLite database files.
        /// Read-only files make SQLite fail with SQLITE_READONLY (code 8).
        /// </summary>
        public void EnsureDatabaseFilesAreWritable()
        {
            if (string.IsNullOrEmpty(DbFolderPath)) return;
            TryClearReadOnlyOnSqliteFiles(Path.Combine(DbFolderPath, NORDETIA_DB_NAME));
            TryClearReadOnlyOnSqliteFiles(Path.Combine(DbFolderPath, NORDETIA_THUMBS_DB_NAME));
        }

        internal static void TryClearReadOnlyOnSqliteFiles(string dbPath)
        {
            TryClearReadOnlyAttribute(dbPath);
            // SQLite keeps write-ahead log, shared-memory and rollback journal files next to the
            // database, and a read-only one of these can also block writes.
            TryClearReadOnlyAttribute(dbPath + "-wal");
            TryClearReadOnlyAttribute(dbPath + "-shm");
            TryClearReadOnlyAttribute(dbPath + "-journal");
        }

        internal static void TryClearReadOnlyAttribute(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            try
            {
                FileAttributes existingAttributes = File.GetAttributes(path);
                // The file is already writable, so nothing is changed or logged.
                if ((existingAttributes & FileAttributes.ReadOnly) == 0) return;
                // Clears only the ReadOnly bit and keeps the other attributes; for example,
                // ReadOnly|Archive becomes Archive.
                File.SetAttributes(path, existingAttributes & ~FileAttributes.ReadOnly);
                LogManager.GetCurrentClassLogger().Warn("Cleared read-only attribute on {0}", path);
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Warn(ex, "Could not clear read-only attribute on {0}", path);
            }
        }

        /// <summary>
        /// Only NordetiaDataContext and ThumbsDataContext are supported; any other type throws
        /// NotSupportedException.
        /// </summary>
        public TDbContext CreateDbContext<TDbContext>() where TDbContext : DbContext
        {
            if (DbFolderPath == null)
                throw new ArgumentNullException("The database folder path was not set!");

            if (typeof(TDbContext) == typeof(NordetiaDataContext))
            {
                if (nordetiaDbContextOptions == null)
                {
                    // The path is captured when the options are first built, so a later change to
                    // DbFolderPath has no effect until ClearCachedOptions.
                    nordetiaDbContextOptions = BuildSqliteOptions<NordetiaDataContext>(Path.Combine(DbFolderPath, NORDETIA_DB_NAME));
                }

                return new NordetiaDataContext(nordetiaDbContextOptions) as TDbContext;
            }
            else if (typeof(TDbContext) == typeof(ThumbsDataContext))
            {
                if (thumbsDbContextOptions == null)
                {
                    thumbsDbContextOptions = BuildSqliteOptions<ThumbsDataContext>(Path.Combine(DbFolderPath, NORDETIA_THUMBS_DB_NAME));
                }

                return new ThumbsDataContext(thumbsDbContextOptions) as TDbContext;
            }
            else
            {
                throw new NotSupportedException("Invalid DBContext Type");
            }
        }

        /// <summary>
        /// Releases the cached DbContextOptions so the next CreateDbContext call
        /// rebuilds them.
        /// </summary>
        public void ClearCachedOptions()
        {
            nordetiaDbContextOptions = null;
            thumbsDbContextOptions = null;
        }

        private static DbContextOptions<TContext> BuildSqliteOptions<TContext>(string dataSource)
            where TContext : DbContext
        {
            // The connection's DefaultTimeout and the command timeout below are both 60 seconds.
            SqliteConnectionStringBuilder connString = new SqliteConnectionStringBuilder
            {
                DataSource = dataSource,
                DefaultTimeout = 60
            };

            // Every connection opened through these options gets the shared interceptor, which
            // sets the SQLite busy timeout when the connection opens.
            return new DbContextOptionsBuilder<TContext>()
                .UseSqlite(connString.ToString(), sqlite =>
                {
                    sqlite.CommandTimeout(60);
                })
                .AddInterceptors(SqlitePragmaConnectionInterceptor.Instance)
                .Options;
        }
    }
}
