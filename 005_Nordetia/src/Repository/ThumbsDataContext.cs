/*
 * An Entity Framework Core context for the thumbnail database, holding the Thumbnails set. Its
 * INordetiaDataContext helpers forward to the context's Database, ChangeTracker and Entry APIs, so
 * callers can run raw SQL, open transactions, read or set entity state and query sets.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.Repository
{
    public class ThumbsDataContext : DbContext, INordetiaDataContext
    {
        public DbSet<Thumbnail> Thumbnails { get; set; }

        public ThumbsDataContext(DbContextOptions options) : base(options) { }

        public Task<int> ExecuteSqlCommand(string command)
        {
            return Database.ExecuteSqlCommandAsync(command);
        }

        public Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction BeginTransaction()
        {
            return Database.BeginTransaction();
        }

        public EntityState GetEntityState(object entity)
        {
            return Entry(entity).State;
        }

        public void UpdateEntityState(object entity, EntityState state)
        {
            // Setting the state on an untracked entity starts tracking it, and the chosen state
            // decides what the next SaveChanges writes.
            Entry(entity).State = state;
        }

        public IQueryable<T> GetQueryable<T>() where T : class
        {
            // The set can only be queried for entity types that belong to this context's model.
            return Set<T>();
        }

        public bool HasChanges()
        {
            return ChangeTracker.HasChanges();
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // The Thumbnail mapping comes from this configuration class, applied before the
            // table-naming convention is adjusted.
            modelBuilder.ApplyConfiguration(new Nordetia.Persistence.Thumbnails.ThumbnailConfiguration());

            modelBuilder.RemovePluralizingTableNameConvention();
        }
    }
}
