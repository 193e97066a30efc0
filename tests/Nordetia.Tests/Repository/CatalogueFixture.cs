using Microsoft.Data.Sqlite;
using Nordetia.Repository;
using Zejji.Entity;

namespace Nordetia.Tests.Repository;

/// <summary>
/// A fresh catalogue and thumbnails database in a temp folder, migrated and seeded the way the
/// app's start-up does it: DbFolderPath set first, then contexts through the scope factory.
/// </summary>
public sealed class CatalogueFixture : IDisposable
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "nordetia-repo-" + Guid.NewGuid().ToString("N"));
    public DbContextFactory Factory { get; }
    public DbContextScopeFactory Scopes { get; }

    public CatalogueFixture()
    {
        Directory.CreateDirectory(Folder);
        Factory = new DbContextFactory { DbFolderPath = Folder };
        Scopes = new DbContextScopeFactory(Factory);
        using var scope = Scopes.Create(DbContextScopeOption.ForceCreateNew);
        scope.DbContexts.Get<NordetiaDataContext>().ApplyPendingMigrations();
        scope.DbContexts.Get<ThumbsDataContext>().ApplyPendingMigrations();
        SeedDataGenerator.GenerateSeedData(scope.DbContexts.Get<NordetiaDataContext>());
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
