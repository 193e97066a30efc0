// Stands in for DbContextScope (not served): the contexts one scope (and the scopes joining it) share.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Zejji.Entity
{
    public class DbContextCollection : IDbContextCollection
    {
        private readonly Dictionary<Type, DbContext> contexts = new Dictionary<Type, DbContext>();
        private readonly IDbContextFactory dbContextFactory;
        private bool disposed;

        public DbContextCollection(IDbContextFactory dbContextFactory = null)
        {
            this.dbContextFactory = dbContextFactory;
        }

        public TDbContext Get<TDbContext>() where TDbContext : DbContext
        {
            lock (contexts)
            {
                if (disposed) throw new ObjectDisposedException(nameof(DbContextCollection));
                if (!contexts.TryGetValue(typeof(TDbContext), out var context))
                {
                    context = dbContextFactory != null
                        ? dbContextFactory.CreateDbContext<TDbContext>()
                        : Activator.CreateInstance<TDbContext>();
                    contexts.Add(typeof(TDbContext), context);
                }
                return (TDbContext)context;
            }
        }

        /// <summary>The contexts made so far, keyed by their type.</summary>
        internal KeyValuePair<Type, DbContext>[] Created
        {
            get { lock (contexts) return contexts.ToArray(); }
        }

        internal DbContext Find(Type contextType)
        {
            lock (contexts) return contexts.TryGetValue(contextType, out var context) ? context : null;
        }

        internal int SaveChanges()
        {
            var saved = 0;
            foreach (var pair in Created) saved += pair.Value.SaveChanges();
            return saved;
        }

        internal async Task<int> SaveChangesAsync(CancellationToken cancellationToken)
        {
            var saved = 0;
            foreach (var pair in Created) saved += await pair.Value.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return saved;
        }

        public void Dispose()
        {
            KeyValuePair<Type, DbContext>[] toDispose;
            lock (contexts)
            {
                if (disposed) return;
                disposed = true;
                toDispose = contexts.ToArray();
                contexts.Clear();
            }
            foreach (var pair in toDispose) pair.Value.Dispose();
        }
    }
}
