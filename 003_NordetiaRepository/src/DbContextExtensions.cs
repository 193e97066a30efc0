/*
 * Adds DbContext helpers that check for and apply pending EF Core migrations, plus a model-builder
 * pass that renames tables.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace Nordetia.Repository
{
	public static class DbContextExtensions
	{
		public static bool AllMigrationsApplied(this DbContext context)
		{
			return !context.Database.GetPendingMigrations().Any();
		}

		public static void ApplyPendingMigrations(this DbContext context)
		{
			context.Database.Migrate();
		}

		public static void RemovePluralizingTableNameConvention(this ModelBuilder modelBuilder)
		{
			foreach (var entityType in modelBuilder.Model.GetEntityTypes())
			{
				// Replaces EF Core's default DbSet-named table, so the People set maps to a table
				// named Person.
				entityType.SetTableName(entityType.DisplayName());
			}
		}
	}
}
