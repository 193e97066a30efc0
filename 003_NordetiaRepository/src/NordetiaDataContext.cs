/*
 * Defines the EF Core context for the main library database. Through INordetiaDataContext it
 * exposes thin wrappers over raw SQL, transactions, change-tracking state and typed queries.
 * OnModelCreating maps each entity set with its own configuration class and then resets every
 * table name to its entity name.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Nordetia.Repository.Configuration;
using Nordetia.Repository.Models;

namespace Nordetia.Repository
{
    /// <summary>
    /// Context for the main library database; every entity set here lives in the nordetia.db file.
    /// </summary>
    public class NordetiaDataContext : DbContext, INordetiaDataContext
    {
        public DbSet<NordetiaImage> NordetiaImages { get; set; }

        public DbSet<ImageFile> ImageFiles { get; set; }

        public DbSet<Face> Faces { get; set; }

        public DbSet<Library> Libraries { get; set; }

        public DbSet<Settings> Settings { get; set; }

        public DbSet<Person> People { get; set; }

        public DbSet<PersonGroup> PersonGroups { get; set; }

        public DbSet<PersonGroupMember> PersonGroupMembers { get; set; }

        public DbSet<Suggestion> Suggestions { get; set; }

        public DbSet<ScheduledJob> ScheduledJobs { get; set; }

        public DbSet<ArApiConfig> ArApiConfigs { get; set; }

        public DbSet<Keyword> Keywords { get; set; }

        public DbSet<NordetiaImageKeyword> NordetiaImageKeywords { get; set; }

        public DbSet<LibraryFolder> LibraryFolders { get; set; }

        public DbSet<NamePatternRule> NamePatternRules { get; set; }

        public DbSet<FileTypeRule> FileTypeRules { get; set; }

        public DbSet<UpgradeSetting> UpgradeSettings { get; set; }

        public DbSet<ScheduledEvent> ScheduledEvents { get; set; }

        /// <summary>
        /// Accepts the DbContextOptions&lt;NordetiaDataContext&gt; built by DbContextFactory
        /// through its non-generic base type.
        /// </summary>
        public NordetiaDataContext(DbContextOptions options)
            : base(options)
        {
        }

        public Task<int> ExecuteSqlCommand(string command)
        {
            // Sends the string unchanged as raw SQL with no parameters; the task's result is the
            // number of rows affected.
            return Database.ExecuteSqlRawAsync(command);
        }

        public IDbContextTransaction BeginTransaction()
        {
            // The transaction is synchronous and belongs to the caller, who must commit or dispose
            // it; SaveChanges calls made in between join it.
            return Database.BeginTransaction();
        }

        public EntityState GetEntityState(object entity)
        {
            // An entity the context does not track reports Detached.
            return Entry(entity).State;
        }

        public void UpdateEntityState(object entity, EntityState state)
        {
            // Setting Modified marks every property for update, and setting Added or Modified on
            // an untracked entity attaches it.
            Entry(entity).State = state;
        }

        public IQueryable<T> GetQueryable<T>() where T : class
        {
            // Returns the DbSet itself as a query root, so nothing runs until the query is
            // enumerated; T must be an entity type in this model.
            return this.Set<T>();
        }

        public bool HasChanges()
        {
            // With automatic detection on, ChangeTracker.HasChanges detects changes first, so
            // edits to tracked entities made without notification are counted.
            return ChangeTracker.HasChanges();
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new NordetiaImageConfiguration());
            modelBuilder.ApplyConfiguration(new ImageFileConfiguration());
            modelBuilder.ApplyConfiguration(new FaceConfiguration());
            modelBuilder.ApplyConfiguration(new PersonConfiguration());
            modelBuilder.ApplyConfiguration(new PersonGroupConfiguration());
            modelBuilder.ApplyConfiguration(new PersonGroupMemberConfiguration());
            modelBuilder.ApplyConfiguration(new SuggestionConfiguration());
            modelBuilder.ApplyConfiguration(new LibraryConfiguration());
            modelBuilder.ApplyConfiguration(new SettingsConfiguration());
            modelBuilder.ApplyConfiguration(new ScheduledJobConfiguration());
            modelBuilder.ApplyConfiguration(new KeywordConfiguration());
            modelBuilder.ApplyConfiguration(new NordetiaImageKeywordConfiguration());
            modelBuilder.ApplyConfiguration(new ArApiConfigConfiguration());
            modelBuilder.ApplyConfiguration(new LibraryFolderConfiguration());
            modelBuilder.ApplyConfiguration(new NamePatternRuleConfiguration());
            modelBuilder.ApplyConfiguration(new FileTypeRuleConfiguration());
            modelBuilder.ApplyConfiguration(new UpgradeSettingConfiguration());
            modelBuilder.ApplyConfiguration(new ScheduledEventConfiguration());

            // This must run after the configurations because it overwrites each entity's table
            // name with its display name, including any name a configuration set.
            modelBuilder.RemovePluralizingTableNameConvention();
        }
    }
}
