/*
 * Wraps an Entity Framework Core database context that exposes the application's entity sets and
 * implements INordetiaDataContext through thin pass-through methods for raw SQL, transactions,
 * entity state, generic queries and change detection. The database provider and connection come
 * entirely from the options given to the constructor. The model is built by applying one
 * configuration object per entity type and then removing the pluralizing table name convention.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.Repository
{
    /// <summary>
    /// Each interface member forwards directly to the base context's Database, Entry, Set or
    /// ChangeTracker, so tracking and saving behave as in a plain DbContext.
    /// </summary>
    public class NordetiaDataContext : DbContext, INordetiaDataContext
    {
        #region Properties

        /// <summary>
        /// Each DbSet is filled in by the base DbContext when the context is constructed, and
        /// queries against it are translated using the mappings applied in OnModelCreating.
        /// </summary>
        public DbSet<NordetiaImage> NordetiaImages { get; set; }

        public DbSet<ImageFile> ImageFiles { get; set; }

        public DbSet<Face> Faces { get; set; }

        public DbSet<Library> Libraries { get; set; }

        public DbSet<Settings> Settings { get; set; }

        public DbSet<Person> People { get; set; }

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

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Accepts non-generic options, so the caller must have configured the provider and
        /// connection string before constructing the context.
        /// </summary>
        public NordetiaDataContext(DbContextOptions options)
            : base(options)
        { }

        #endregion Constructors

        #region Methods

        public Task<int> ExecuteSqlCommand(string command)
        {
            // The task is returned without awaiting, so the caller must await it; its result is
            // the number of rows affected.
            var result = Database.ExecuteSqlCommandAsync(command);
            return result;
        }

        public Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction BeginTransaction()
        {
            // The caller owns the returned transaction and must commit or roll it back and dispose
            // it.
            var transaction = Database.BeginTransaction();
            return transaction;
        }

        /// <summary>
        /// Returns the entity state for the <paramref name="entity"/>.
        /// </summary>
        public EntityState GetEntityState(object entity)
        {
            // For an entity this context does not track, the returned state is Detached.
            var state = Entry(entity).State;
            return state;
        }

        public void UpdateEntityState(object entity, EntityState state)
        {
            // Setting Added, Modified or Unchanged attaches an untracked entity, and Modified
            // marks every property changed so the next save updates all columns; Detached stops
            // tracking it.
            Entry(entity).State = state;
        }

        /// <summary>
        /// Simple pass-through method to the underlying context that allows the context to return an IQueryable of TEntity.
        /// </summary>
        public IQueryable<T> GetQueryable<T>()
            where T : class
        {
            // The query is not run here; it executes only when the caller enumerates it.
            var queryable = Set<T>();
            return queryable;
        }

        /// <summary>
        /// True if any entities are stored for this object context and those entities indicate that they have changes.
        /// </summary>
        public bool HasChanges()
        {
            var hasChanges = ChangeTracker.HasChanges();
            return hasChanges;
        }

        /// <summary>
        /// Entity Framework calls this while building the model, before any query or save on the
        /// context.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Use EntityTypeConfiguration classes
            modelBuilder.ApplyConfiguration(new NordetiaImageConfigurations.NordetiaImageEntityConfiguration());
            modelBuilder.ApplyConfiguration(new ImageFileConfigurations.ImageFileEntityConfiguration());
            modelBuilder.ApplyConfiguration(new Nordetia.Persistence.Faces.FaceConfiguration());
            modelBuilder.ApplyConfiguration(new Nordetia.Persistence.People.PersonConfiguration());
            modelBuilder.ApplyConfiguration(new Nordetia.Persistence.Suggestions.SuggestionConfiguration());
            modelBuilder.ApplyConfiguration(new LibraryConfigurations.LibraryConfiguration());
            modelBuilder.ApplyConfiguration(new Nordetia.Persistence.AppSettings.SettingsConfiguration());
            modelBuilder.ApplyConfiguration(new ScheduledJobMappings.ScheduledJobConfiguration());
            modelBuilder.ApplyConfiguration(new KeywordMappings.KeywordConfiguration());
            modelBuilder.ApplyConfiguration(new NordetiaImageKeywordMappings.NordetiaImageKeywordConfiguration());
            modelBuilder.ApplyConfiguration(new ArApiConfigMappings.ArApiConfigConfiguration());
            modelBuilder.ApplyConfiguration(new LibraryFolderConfigurations.LibraryFolderConfiguration());
            modelBuilder.ApplyConfiguration(new NamePatternRuleConfigurations.NamePatternRuleConfiguration());
            modelBuilder.ApplyConfiguration(new FileTypeRuleConfigurations.FileTypeRuleConfiguration());
            modelBuilder.ApplyConfiguration(new UpgradeSettingMappings.UpgradeSettingConfiguration());
            modelBuilder.ApplyConfiguration(new ScheduledEventMappings.ScheduledEventConfiguration());

            // Remove the pluralized table name convention
            modelBuilder.RemovePluralizingTableNameConvention();
        }

        #endregion Methods
    }
}
