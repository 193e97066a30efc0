/*
 * Generic contract for a reference-type entity: a queryable source, lookup by key, and add, update
 * and delete operations.
 */
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.Linq;

namespace Nordetia.Core.Services.Entities
{
    public interface IEntityService<TEntity> where TEntity : class
    {
        IQueryable<TEntity> GetQueryable();
        Task<TEntity> FindAsync(object key);
        TEntity Find(object key);
        /// <summary>
        /// The async variants take immediateCommit, which defaults to false; the sync variants have
        /// no such flag.
        /// </summary>
        Task AddAsync(TEntity entity, bool immediateCommit = false);
        void Add(TEntity entity);
        Task UpdateAsync(TEntity entity, bool immediateCommit = false);
        void Update(TEntity entity);
        Task DeleteAsync(TEntity entity, bool immediateCommit = false);
        void Delete(TEntity entity);
    }
}
