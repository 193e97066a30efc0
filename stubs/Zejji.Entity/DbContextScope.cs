// Stands in for DbContextScope (not served): a read-write or read-only scope, ambient through AsyncLocal.
using System;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Zejji.Entity
{
    /// <summary>
    /// A scope joining the ambient one shares its contexts and leaves saving to the scope that
    /// made them; a new scope makes its own contexts. Read-only scopes never save.
    /// </summary>
    public class DbContextScope : IDbContextScope, IDbContextReadOnlyScope
    {
        private static readonly AsyncLocal<DbContextScope> ambient = new AsyncLocal<DbContextScope>();

        private readonly DbContextScope parent;
        private readonly DbContextCollection dbContexts;
        private readonly bool ownsContexts;
        private readonly bool readOnly;
        private bool disposed;

        public DbContextScope(DbContextScopeOption joiningOption, bool readOnly, IDbContextFactory dbContextFactory = null)
        {
            this.readOnly = readOnly;
            parent = Ambient;
            if (parent != null && joiningOption == DbContextScopeOption.JoinExisting)
            {
                if (parent.readOnly && !readOnly)
                    throw new InvalidOperationException("A read-write DbContextScope cannot join a read-only DbContextScope. Use DbContextScopeOption.ForceCreateNew.");
                dbContexts = parent.dbContexts;
            }
            else
            {
                dbContexts = new DbContextCollection(dbContextFactory);
                ownsContexts = true;
            }
            ambient.Value = this;
        }

        /// <summary>The innermost scope of this flow that is still open.</summary>
        internal static DbContextScope Ambient
        {
            get
            {
                var scope = ambient.Value;
                while (scope != null && scope.disposed) scope = scope.parent;
                return scope;
            }
        }

        public IDbContextCollection DbContexts
        {
            get
            {
                if (disposed) throw new ObjectDisposedException(nameof(DbContextScope));
                return dbContexts;
            }
        }

        public int SaveChanges()
        {
            if (disposed) throw new ObjectDisposedException(nameof(DbContextScope));
            if (readOnly) throw new InvalidOperationException("A read-only DbContextScope cannot save changes.");
            return ownsContexts ? dbContexts.SaveChanges() : 0;
        }

        public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            if (disposed) throw new ObjectDisposedException(nameof(DbContextScope));
            if (readOnly) throw new InvalidOperationException("A read-only DbContextScope cannot save changes.");
            return ownsContexts ? dbContexts.SaveChangesAsync(cancellationToken) : Task.FromResult(0);
        }

        /// <summary>
        /// Reloads from the database the parent scope's tracked copies of the given entities, so
        /// that values saved in this scope show there too.
        /// </summary>
        public void RefreshEntitiesInParentScope(IEnumerable entities)
        {
            if (entities == null || parent == null || !ownsContexts) return;
            foreach (var pair in dbContexts.Created)
            {
                var parentContext = parent.dbContexts.Find(pair.Key);
                if (parentContext == null || parentContext == pair.Value) continue;
                foreach (var entity in entities)
                {
                    var entityType = pair.Value.Model.FindEntityType(entity.GetType());
                    var key = entityType?.FindPrimaryKey();
                    if (key == null) continue;
                    var entry = pair.Value.Entry(entity);
                    var keyValues = key.Properties.Select(p => entry.Property(p.Name).CurrentValue).ToArray();
                    var parentEntry = parentContext.ChangeTracker.Entries()
                        .FirstOrDefault(e => e.Metadata.Name == entityType.Name
                            && key.Properties.Select(p => e.Property(p.Name).CurrentValue).SequenceEqual(keyValues));
                    if (parentEntry != null && parentEntry.State != EntityState.Added)
                        parentEntry.Reload();
                }
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (ownsContexts) dbContexts.Dispose();
            if (ambient.Value == this) ambient.Value = parent;
        }
    }
}
