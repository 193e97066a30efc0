/*
 * Gives any entity type basic add, update, delete and find operations against an Entity Framework
 * Core context. Plain methods work on the ambient context of a DbContextScope the caller has
 * already opened and leave saving to that scope. The Async variants with immediateCommit open
 * their own read/write scope and save straight away. Protected helpers let subclasses run work
 * either in a write scope that saves afterwards or in a read-only scope with no save step.
 */
using Microsoft.EntityFrameworkCore;
using Nordetia.Repository;
using Zejji.Entity;

namespace Nordetia.Core.Services.Entities
{
    public class GenericEntityService<TEntity, TDbContext> : DataAwareServiceBase, IEntityService<TEntity>
        where TEntity : class
        where TDbContext : DbContext, INordetiaDataContext
    {
        /// <summary>
        /// Locates the context of the scope currently open around the caller, for the methods that
        /// do not commit.
        /// </summary>
        private IAmbientDbContextLocator ambientDbContextLocator;

        /// <summary>
        /// Uses a default logger name; subclasses pass their own through the other constructor.
        /// </summary>
        public GenericEntityService(IDbContextScopeFactory dbContextScopeFactory, IAmbientDbContextLocator ambientDbContextLocator) :
            this(dbContextScopeFactory, ambientDbContextLocator, "GenericEntityService")
        {
        }

        public GenericEntityService(IDbContextScopeFactory dbContextScopeFactory, IAmbientDbContextLocator ambientDbContextLocator, string loggerName) : base(dbContextScopeFactory, loggerName)
        {
            this.ambientDbContextLocator = ambientDbContextLocator;
        }

        //No matter what we call we always want to access the state of the DB. EFC doesn't store anything else
        //IQueryable and IAsyumcEnumerable cannot be used outside the context of the using scope in which they were created

        //CRUD

        //CREATE
        public async Task AddAsync(TEntity entity, bool immediateCommit = false)
        {
            // With immediateCommit set, the entity is added in a fresh scope and saved at once.
            // Otherwise it is only tracked by the ambient context and written when the caller's
            // scope saves.
            if (immediateCommit)
            {
                await ExecuteInDbContextScope(db =>
                {
                    db.Set<TEntity>().Add(entity);
                });
            }
            else
            {
                Add(entity);
            }
        }

        public void Add(TEntity entity)
        {
            GetAmbientDbContext().Set<TEntity>().Add(entity);
        }

        //UPDATE
        public async Task UpdateAsync(TEntity entity, bool immediateCommit = false)
        {
            // Same split as AddAsync. Update marks the whole entity as modified, so the save
            // writes all of its properties.
            if (immediateCommit)
            {
                await ExecuteInDbContextScope(db =>
                {
                    db.Set<TEntity>().Update(entity);
                });
            }
            else
            {
                Update(entity);
            }
        }

        public void Update(TEntity entity)
        {
            GetAmbientDbContext().Set<TEntity>().Update(entity);
        }

        //DELETE
        public virtual async Task DeleteAsync(TEntity entity, bool immediateCommit = false)
        {
            // Virtual so subclasses can override deletion; it uses the same commit split as
            // AddAsync.
            if (immediateCommit)
            {
                await ExecuteInDbContextScope(db =>
                {
                    db.Set<TEntity>().Remove(entity);
                });
            }
            else
            {
                Delete(entity);
            }
        }

        public virtual void Delete(TEntity entity)
        {
            GetAmbientDbContext().Set<TEntity>().Remove(entity);
        }

        public TEntity Find(object key)
        {
            // Find and FindAsync look up by primary key in the ambient context, so they throw
            // outside a scope. A missing key yields null.
            return GetAmbientDbContext().Find<TEntity>(key);
        }

        public Task<TEntity> FindAsync(object key)
        {
            return GetAmbientDbContext().FindAsync<TEntity>(key).AsTask();
        }

        public IQueryable<TEntity> GetQueryable()
        {
            return GetAmbientDbContext().GetQueryable<TEntity>();
        }

        public TDbContext GetAmbientDbContext()
        {
            var dbContext = ambientDbContextLocator.Get<TDbContext>();
            // A null context means no scope is open around the call. It is turned into an
            // InvalidOperationException here instead of a null reference failure later.
            if (dbContext == null)
                throw new InvalidOperationException("AmbientDbContextLocator cannot locate a dbcontext. This function must be executed within a DbContextScope!");

            return dbContext;
        }

        ///Execute actions in a read/write dbcontextscope. The context will be commited once execution is finished
        protected async Task ExecuteInDbContextScopeAsync(Func<TDbContext, Task> func)
        {
            // The function runs to completion before the save. If it throws, the save is skipped
            // and the scope is still disposed.
            using var dbContextScope = DbContextScopeFactory.Create();
            var dbContext = dbContextScope.DbContexts.Get<TDbContext>();
            await func(dbContext);
            await SqliteBusyRetry.RunAsync(
                () => dbContextScope.SaveChangesAsync(),
                Logger,
                "GenericEntityService ExecuteInDbContextScopeAsync");
        }

        /// <summary>
        /// Only the save is asynchronous, and the action runs synchronously. Callers that await
        /// this method, such as AddAsync, continue only after the save completes.
        /// </summary>
        protected async Task ExecuteInDbContextScope(Action<TDbContext> action)
        {
            using var dbContextScope = DbContextScopeFactory.Create();
            var dbContext = dbContextScope.DbContexts.Get<TDbContext>();
            action(dbContext);
            await SqliteBusyRetry.RunAsync(
                () => dbContextScope.SaveChangesAsync(),
                Logger,
                "GenericEntityService ExecuteInDbContextScope");
        }

        protected void ExecuteInReadOnlyDbContextScope(Action<TDbContext> action)
        {
            // No save is called here, so anything the action changes is not written by this scope.
            using var dbContextScope = DbContextScopeFactory.CreateReadOnly();
            var dbContext = dbContextScope.DbContexts.Get<TDbContext>();
            action(dbContext);
        }

        protected T ExecuteInReadOnlyDbContextScope<T>(Func<TDbContext, T> func)
        {
            // func runs and returns while the scope is open, so its result should be materialized
            // before it is returned.
            using var dbContextScope = DbContextScopeFactory.CreateReadOnly();
            var dbContext = dbContextScope.DbContexts.Get<TDbContext>();
            return func(dbContext);
        }

        ///Executes a query but does not commit changes
        protected async Task ExecuteInReadOnlyDbContextScopeAsync(Func<TDbContext, Task> action)
        {
            using var dbContextScope = DbContextScopeFactory.CreateReadOnly();
            var dbContext = dbContextScope.DbContexts.Get<TDbContext>();
            await action(dbContext);
        }

        ///Executes a query but does not commit changes
        protected async Task<T> ExecuteInReadOnlyDbContextScopeAsync<T>(Func<TDbContext, Task<T>> func)
        {
            using var dbContextScope = DbContextScopeFactory.CreateReadOnly();
            var dbContext = dbContextScope.DbContexts.Get<TDbContext>();
            // The task is awaited inside the using, so the scope stays open until func's task
            // completes.
            return await func(dbContext);
        }
    }
}
