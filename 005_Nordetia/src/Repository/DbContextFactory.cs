/*
 * Builds Entity Framework Core contexts for two SQLite database files in a configurable folder,
 * choosing the file by the requested context type. The options for each file are built on first
 * request and cached in a field, so later contexts reuse the same connection string. DbFolderPath
 * must be set before the first call, and changing it later has no effect on a context type whose
 * options are already cached. Any other context type raises NotSupportedException.
 */
using EntityFrameworkCore.DbContextScope;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using System;
using System.IO;

namespace Nordetia.Repository
{
    public class DbContextFactory : IDbContextFactory
    {
        /// <summary>
        /// Null until the first request for this context type, then reused for every later context.
        /// </summary>
        private DbContextOptions<NordetiaDataContext> nordetiaDbOptions;
        private DbContextOptions<ThumbsDataContext> nordetiaThumbsDbOptions;

        public const string NORDETIA_DB_NAME = "nordetia.db";
        public const string NORDETIA_THUMBS_DB_NAME = "ttpthumbs.db";

        public string DbFolderPath { get; set; }

        public TDbContext CreateDbContext<TDbContext>() where TDbContext : DbContext
        {
            if (DbFolderPath == null)
            {
                throw new ArgumentNullException("DB folder path must be provided.");
            }

            if (typeof(TDbContext) == typeof(NordetiaDataContext))
            {
                if (nordetiaDbOptions == null)
                {
                    // With DbFolderPath set to "data", the data source becomes "data/nordetia.db"
                    // (Path.Combine uses the platform separator).
                    SqliteConnectionStringBuilder connectionStringBuilder = new SqliteConnectionStringBuilder()
                    {
                        DataSource = Path.Combine(DbFolderPath, NORDETIA_DB_NAME)
                    };

                    nordetiaDbOptions = new DbContextOptionsBuilder<NordetiaDataContext>().UseSqlite(connectionStringBuilder.ToString()).Options;
                }

                // The as cast cannot yield null here because the exact type check above matched.
                return new NordetiaDataContext(nordetiaDbOptions) as TDbContext;
            }
            else if (typeof(TDbContext) == typeof(ThumbsDataContext))
            {
                if (nordetiaThumbsDbOptions == null)
                {
                    SqliteConnectionStringBuilder connectionStringBuilder = new SqliteConnectionStringBuilder()
                    {
                        DataSource = Path.Combine(DbFolderPath, NORDETIA_THUMBS_DB_NAME)
                    };

                    this.nordetiaThumbsDbOptions = new DbContextOptionsBuilder<ThumbsDataContext>().UseSqlite(connectionStringBuilder.ToString()).Options;
                }

                return new ThumbsDataContext(nordetiaThumbsDbOptions) as TDbContext;
            }

            // Subclasses of the two supported contexts also land here, since the checks compare
            // exact types.
            throw new NotSupportedException();
        }
    }
}
