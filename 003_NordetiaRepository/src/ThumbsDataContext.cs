/*
 * Defines the EF Core context for the thumbnail database, which holds only the Thumbnail set. It
 * implements the same INordetiaDataContext wrappers as the main context, so callers can use either
 * one through that interface.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Nordetia.Repository.Configuration;
using Nordetia.Repository.Models;

namespace Nordetia.Repository
{
    public class ThumbsDataContext : DbContext, INordetiaDataContext
    {
        public DbSet<Thumbnail> Thumbnails { get; set; }

        /// <summary>
        /// Takes the DbContextOptions&lt;ThumbsDataContext&gt; that DbContextFactory builds for the
        /// thumbnails file.
        /// </summary>
        public ThumbsDataContext(DbContextOptions options)
            : base(options)
        {
        }

        public Task<int> ExecuteSqlCommand(string command)
        {
            return Database.ExecuteSqlRawAsync(command);
        }

        public IDbContextTransaction BeginTransaction()
        {
            return Database.BeginTransaction();
        }

        public EntityState GetEntityState(object entity)
        {
            return Entry(entity).State;
        }

        public void UpdateEntityState(object entity, EntityState state)
        {
            Entry(entity).State = state;
        }

        public IQueryable<T> GetQueryable<T>() where T : class
        {
            return this.Set<T>();
        }

        public bool HasChanges()
        {
            return ChangeTracker.HasChanges();
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new ThumbnailConfiguration());

            // The table-name pass runs after the configuration, so Thumbnails maps to a table
            // named Thumbnail.
            modelBuilder.RemovePluralizingTableNameConvention();
        }
    }
}
