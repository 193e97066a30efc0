/*
 * Abstracts an Entity Framework Core data context so callers can read and set the tracked state of
 * an entity, query any entity type, run raw SQL, open transactions and save changes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Nordetia.Repository;

/// <summary>
/// Must have a matching constructor that takes DbContextOptions
/// </summary>
public interface INordetiaDataContext
{
    bool HasChanges();
    EntityState GetEntityState(object entity);
    void UpdateEntityState(object entity, EntityState state);

    IQueryable<T> GetQueryable<T>() where T : class;

    IDbContextTransaction BeginTransaction();
    Task<int> ExecuteSqlCommand(string command);

    int SaveChanges();
    Task<int> SaveChangesAsync(CancellationToken token = default);
}
