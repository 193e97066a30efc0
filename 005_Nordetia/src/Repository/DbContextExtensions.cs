/*
 * Extension helpers that let a context report on and apply Entity Framework Core migrations, and
 * that set each entity's table name to its entity display name instead of the name the conventions
 * give it.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Nordetia.Repository {
    public static class DbContextExtensions {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool AllMigrationsApplied(this DbContext context) {
            // A migration counts as pending when the assembly defines it but the database's
            // history table has no record of it, and any pending migration makes this false.
            bool allApplied = !System.Linq.Enumerable.Any(Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.GetPendingMigrations(context.Database));
            return allApplied;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyPendingMigrations(this DbContext context) {
            Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions.Migrate(context.Database);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RemovePluralizingTableNameConvention(this ModelBuilder modelBuilder) {
            foreach (Microsoft.EntityFrameworkCore.Metadata.IMutableEntityType entityType in modelBuilder.Model.GetEntityTypes()) {
                Microsoft.EntityFrameworkCore.RelationalMetadataExtensions.Relational(entityType).TableName = Microsoft.EntityFrameworkCore.Metadata.Internal.EntityTypeExtensions.DisplayName(entityType);
            }
        }
    }
}
