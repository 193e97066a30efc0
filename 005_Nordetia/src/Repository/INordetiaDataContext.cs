/*
 * Abstracts an Entity Framework Core context: change and entity-state tracking, queryables per
 * entity class, transactions, raw SQL commands, and synchronous or asynchronous saves.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Nordetia.Repository
{
    public interface INordetiaDataContext
    {
        bool HasChanges();
        EntityState GetEntityState(object entity);
        void UpdateEntityState(object entity, EntityState state);

        IQueryable<T> GetQueryable<T>()
            where T : class;

        IDbContextTransaction BeginTransaction();

        Task<int> ExecuteSqlCommand(string command);

        int SaveChanges();
        /// <summary>
        /// The token defaults to CancellationToken.None, so omitting it makes the save
        /// uncancellable.
        /// </summary>
        Task<int> SaveChangesAsync(CancellationToken token = default(CancellationToken));
    }
}
