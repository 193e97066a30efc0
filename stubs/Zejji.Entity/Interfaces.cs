// Stands in for DbContextScope (not served): the interfaces its callers use.
using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Zejji.Entity
{
    /// <summary>How a new scope relates to an ambient scope already present.</summary>
    public enum DbContextScopeOption
    {
        JoinExisting,
        ForceCreateNew
    }

    /// <summary>Makes the DbContext instances the scopes hand out.</summary>
    public interface IDbContextFactory
    {
        TDbContext CreateDbContext<TDbContext>() where TDbContext : DbContext;
    }

    /// <summary>The contexts of one scope, one instance per context type, made on first use.</summary>
    public interface IDbContextCollection : IDisposable
    {
        TDbContext Get<TDbContext>() where TDbContext : DbContext;
    }

    public interface IDbContextReadOnlyScope : IDisposable
    {
        IDbContextCollection DbContexts { get; }
    }

    public interface IDbContextScope : IDisposable
    {
        IDbContextCollection DbContexts { get; }
        int SaveChanges();
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
        void RefreshEntitiesInParentScope(IEnumerable entities);
    }

    public interface IDbContextScopeFactory
    {
        IDbContextScope Create(DbContextScopeOption joiningOption = DbContextScopeOption.JoinExisting);
        IDbContextReadOnlyScope CreateReadOnly(DbContextScopeOption joiningOption = DbContextScopeOption.JoinExisting);
    }

    /// <summary>Gives services the context of the ambient scope, or null outside any scope.</summary>
    public interface IAmbientDbContextLocator
    {
        TDbContext Get<TDbContext>() where TDbContext : DbContext;
    }
}
