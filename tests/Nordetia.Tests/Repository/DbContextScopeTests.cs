using Microsoft.EntityFrameworkCore;
using Nordetia.Repository;
using Nordetia.Repository.Models;
using Xunit;
using Zejji.Entity;

namespace Nordetia.Tests.Repository;

/// <summary>How the DbContextScope stand-in shares, saves and refreshes the catalogue contexts.</summary>
public class DbContextScopeTests : IClassFixture<CatalogueFixture>
{
    private readonly CatalogueFixture fx;

    public DbContextScopeTests(CatalogueFixture fixture) => fx = fixture;

    [Fact]
    public void JoinedScopes_ShareContextsAndOnlyTheOutermostSaves()
    {
        var locator = new AmbientDbContextLocator();
        Assert.Null(locator.Get<NordetiaDataContext>());
        using (var outer = fx.Scopes.Create())
        {
            var db = outer.DbContexts.Get<NordetiaDataContext>();
            using (var inner = fx.Scopes.Create())
            {
                Assert.Same(db, inner.DbContexts.Get<NordetiaDataContext>());
                Assert.Same(db, locator.Get<NordetiaDataContext>());
                db.Keywords.Add(new Keyword { Text = "joined", CreateDate = DateTime.UtcNow });
                Assert.Equal(0, inner.SaveChanges());
            }
            using (var fresh = fx.Scopes.CreateReadOnly(DbContextScopeOption.ForceCreateNew))
            {
                Assert.NotSame(db, fresh.DbContexts.Get<NordetiaDataContext>());
                Assert.False(fresh.DbContexts.Get<NordetiaDataContext>().Keywords.Any(k => k.Text == "joined"));
            }
            Assert.Same(db, locator.Get<NordetiaDataContext>());
            Assert.Equal(1, outer.SaveChanges());
        }
        Assert.Null(locator.Get<NordetiaDataContext>());
        Assert.Throws<InvalidOperationException>(() => { using var ro = fx.Scopes.CreateReadOnly(); using var rw = fx.Scopes.Create(); });
    }

    [Fact]
    public async Task ForceCreateNewScope_RefreshesEntitiesInParentScope()
    {
        using var outer = fx.Scopes.Create();
        var job = new ScheduledJob { Name = "refresh", JobType = JobType.LibraryScan };
        outer.DbContexts.Get<NordetiaDataContext>().ScheduledJobs.Add(job);
        await outer.SaveChangesAsync();
        await Task.Run(() =>
        {
            using var inner = fx.Scopes.Create(DbContextScopeOption.ForceCreateNew);
            var copy = inner.DbContexts.Get<NordetiaDataContext>().ScheduledJobs.Single(j => j.Id == job.Id);
            copy.LastStartTime = new DateTime(2024, 5, 1);
            inner.SaveChanges();
            inner.RefreshEntitiesInParentScope(new[] { copy });
        });
        Assert.Equal(new DateTime(2024, 5, 1), job.LastStartTime);
    }
}
