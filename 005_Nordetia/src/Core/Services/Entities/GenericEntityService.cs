/*
 * Gives create, read, update, delete and query access to one entity type through Entity Framework
 * Core and the DbContextScope library. Add, Update, Delete, Find and GetQueryable get the
 * DbContext from an ambient scope that the caller must already have opened. Their changes stay
 * pending until that scope saves. The async variants with immediateCommit set instead open their
 * own read-write scope, apply the change and save it before the task completes. Protected helpers
 * let derived services run work in a new read-write scope that saves at the end, or in a read-only
 * scope that never saves.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using EntityFrameworkCore.DbContextScope;
using Microsoft.EntityFrameworkCore;
using NLog;
using Nordetia.Repository;

namespace Nordetia.Core.Services.Entities
{
    /// <summary>
    /// TDbContext must be both a DbContext and an INordetiaDataContext, so one context instance
    /// serves Set&lt;TEntity&gt;, Find and GetQueryable.
    /// </summary>
    public class GenericEntityService<TEntity, TDbContext> : DataAwareServiceBase, IEntityService<TEntity> where TEntity : class where
        TDbContext : INordetiaDataContext, DbContext
    {
        /// <summary>
        /// Resolves the context of the scope active on the calling flow; every non-committing
        /// member depends on it.
        /// </summary>
        private readonly IAmbientDbContextLocator _ambientDbContextLocator;

        /// <summary>
        /// The scope factory goes to the base class, which exposes it as DbContextScopeFactory for
        /// the helpers below.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GenericEntityService(IDbContextScopeFactory dbContextScopeFactory, IAmbientDbContextLocator ambientDbContextLocator, string loggerName) : base(
            dbContextScopeFactory, loggerName)
        {
            _ambientDbContextLocator = ambientDbContextLocator;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task AddAsync(TEntity entity, bool immediateCommit = false)
        {
            // When true, the entity is added and saved in a scope of its own; when false, it is
            // saved only when the caller's ambient scope saves.
            if (immediateCommit)
            {
                await ExecuteInDbContextScope(dbContext => { dbContext.Set<TEntity>().Add(entity); });
            }
            else
            {
                // With no ambient scope open, this throws InvalidOperationException from
                // GetAmbientDbContext.
                Add(entity);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Add(TEntity entity)
        {
            GetAmbientDbContext().Set<TEntity>().Add(entity);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task UpdateAsync(TEntity entity, bool immediateCommit = false)
        {
            if (immediateCommit)
            {
                // Update begins tracking the entity as modified, so its properties are written
                // when the scope saves.
                await ExecuteInDbContextScope(dbContext => { dbContext.Set<TEntity>().Update(entity); });
            }
            else
            {
                Update(entity);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update(TEntity entity)
        {
            GetAmbientDbContext().Set<TEntity>().Update(entity);
        }

        /// <summary>
        /// Virtual, so a derived service can change how deletion works, for example to mark rows
        /// instead of removing them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual async Task DeleteAsync(TEntity entity, bool immediateCommit = false)
        {
            if (immediateCommit)
            {
                await ExecuteInDbContextScope(dbContext => { dbContext.Set<TEntity>().Remove(entity); });
            }
            else
            {
                Delete(entity);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Delete(TEntity entity)
        {
            GetAmbientDbContext().Set<TEntity>().Remove(entity);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public TEntity Find(object key)
        {
            // Returns null when no row has the key; an entity already tracked by the ambient
            // context can be returned without a database query.
            var returnValue = GetAmbientDbContext().Find<TEntity>(key);
            return returnValue;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task<TEntity> FindAsync(object key)
        {
            var returnValue = GetAmbientDbContext().FindAsync<TEntity>(key);
            return returnValue;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IQueryable<TEntity> GetQueryable()
        {
            // The cast goes through INordetiaDataContext, which the TDbContext constraint
            // guarantees is implemented.
            var returnValue = (GetAmbientDbContext() as INordetiaDataContext).GetQueryable<TEntity>();
            return returnValue;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public TDbContext GetAmbientDbContext()
        {
            // Get returns null when no scope is active, and that case is turned into an exception
            // here rather than a NullReferenceException later.
            TDbContext dbContext = _ambientDbContextLocator.Get<TDbContext>();
            if (dbContext == null)
            {
                throw new InvalidOperationException("No ambient DbContext of type TTPandPEDataContext found. This means that this service method was called outside of a DbContextScope. You should either create a DbContextScope in the code that called this service method, of if you don't know if a DbContextScope will already be present, inject an IAmbientDbContextLocator and resolve TTPandPEDataContext via this ambient DbContext locator.");
            }

            return dbContext;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected async Task ExecuteInDbContextScopeAsync(Func<TDbContext, Task> func)
        {
            // SaveChangesAsync runs only after func completes; if func throws, the using block
            // disposes the scope without saving.
            using (IDbContextScope readWriteScope = DbContextScopeFactory.Create())
            {
                TDbContext dbContext = readWriteScope.DbContexts.Get<TDbContext>();
                await func(dbContext);
                await readWriteScope.SaveChangesAsync();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected async Task ExecuteInDbContextScope(Action<TDbContext> action)
        {
            // The action runs synchronously, and only the save is awaited.
            using (IDbContextScope readWriteScope = DbContextScopeFactory.Create())
            {
                TDbContext dbContext = readWriteScope.DbContexts.Get<TDbContext>();
                action(dbContext);
                await readWriteScope.SaveChangesAsync();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void ExecuteInReadOnlyDbContextScope(Action<TDbContext> action)
        {
            // A read-only scope never saves, so changes made by the action are not persisted.
            using (IDbContextReadOnlyScope readOnlyScope = DbContextScopeFactory.CreateReadOnly())
            {
                TDbContext dbContext = readOnlyScope.DbContexts.Get<TDbContext>();
                action(dbContext);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected T ExecuteInReadOnlyDbContextScope<T>(Func<TDbContext, T> func)
        {
            using (IDbContextReadOnlyScope readOnlyScope = DbContextScopeFactory.CreateReadOnly())
            {
                TDbContext dbContext = readOnlyScope.DbContexts.Get<TDbContext>();
                // The result is computed before the scope is disposed; returning a deferred
                // IQueryable here would leave it bound to a disposed context.
                return func(dbContext);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected async Task ExecuteInReadOnlyDbContextScopeAsync(Func<TDbContext, Task> action)
        {
            using (IDbContextReadOnlyScope readOnlyScope = DbContextScopeFactory.CreateReadOnly())
            {
                TDbContext dbContext = readOnlyScope.DbContexts.Get<TDbContext>();
                await action(dbContext);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected async Task<T> ExecuteInReadOnlyDbContextScopeAsync<T>(Func<TDbContext, Task<T>> func)
        {
            using (IDbContextReadOnlyScope readOnlyScope = DbContextScopeFactory.CreateReadOnly())
            {
                TDbContext dbContext = readOnlyScope.DbContexts.Get<TDbContext>();
                // Awaiting inside the using block keeps the scope and its context alive until func
                // has finished.
                return await func(dbContext);
            }
        }
    }
}
