/*
 * Maps the repository's entity classes onto database tables with Entity Framework Core. The caller
 * supplies provider and connection options through the constructor, and OnConfiguring only adds
 * console logging of executed SQL commands. OnModelCreating then sets the table name, primary key,
 * indexes, column lengths and types, and relationships for each entity. Every relationship given
 * an explicit delete behaviour uses ClientSetNull, so deleting a principal row never cascades in
 * the database; EF instead nulls the foreign keys of dependents it is tracking. Most scalar
 * properties are marked ValueGeneratedNever, so EF writes whatever value the object holds on
 * insert, CLR defaults included.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Logging;
using Nordetia.Repository.Models;

namespace Nordetia.Repository
{
    /// <summary>
    /// Tracks every entity it loads or adds until SaveChanges runs, so, like any DbContext, one
    /// instance should not be shared across threads.
    /// </summary>
    public class NordetiaDataContext : DbContext
    {
        /// <summary>
        /// The options must already name the database provider and connection, because
        /// OnConfiguring below sets neither of them.
        /// </summary>
        public NordetiaDataContext(DbContextOptions<NordetiaDataContext> dbContextOptions)
        : base(dbContextOptions)
        {
        }

        /// <summary>
        /// Each DbSet exposes one mapped entity for queries and inserts. Table names are set
        /// explicitly in OnModelCreating, so set names such as Persons or Folders differ from their
        /// tables, Person and LibraryFolder.
        /// </summary>
        public DbSet<ArApiConfig> ArApiConfigs { get; set; } 

        public DbSet<Face> Faces { get; set; } 
        public DbSet<FileTypeRule> FileTypeRules { get; set; } 
        public DbSet<ImageFile> ImageFiles { get; set; } 
        public DbSet<Keyword> Keywords { get; set; } 
        public DbSet<Library> Libraries { get; set; }
        public DbSet<LibraryFolder> Folders { get; set; }
        public DbSet<NamePatternRule> NamePatternRules { get; set; }
        public DbSet<Person> Persons { get; set; }
        public DbSet<ScheduledEvent> ScheduledEvents { get; set; } 
        public DbSet<ScheduledJob> ScheduledJobs { get; set; }
        public DbSet<Settings> Settings { get; set; }
        public DbSet<Suggestion> Suggestions { get; set; } 
        public DbSet<NordetiaImage> NordetiaImages { get; set; }
        public DbSet<NordetiaImageKeyword> NordetiaImageKeywords { get; set; } 
        public DbSet<UpgradeSetting> UpgradeSettings { get; set; }

        /// <summary>
        /// Runs whenever a context instance is configured and adds to the passed-in options rather
        /// than replacing them. Only the Database.Command category passes the filter, at
        /// Information level and above, so each executed SQL statement reaches standard output
        /// while other EF messages are not logged through this sink.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder
                .LogTo(Console.WriteLine, new [] { DbLoggerCategory.Database.Command.Name },
                    LogLevel.Information);
        }

        /// <summary>
        /// EF builds this model once per context type and caches it, so edits here take effect on
        /// the next start. The database schema itself changes only through migrations.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Both strings are required and mapped to 255-character columns; neither has an index,
            // so several rows may share a user id.
            modelBuilder.Entity<ArApiConfig>(cfg =>
            {
                cfg.ToTable("ArApiConfig");

                cfg.HasKey(t => t.Id);

                cfg.Property(t => t.Id)
                    .ValueGeneratedOnAdd();
                cfg.Property(t => t.ApiKey)
                    .IsRequired()
                    .HasMaxLength(255)
                    .ValueGeneratedNever();
                cfg.Property(t => t.UserId)
                    .IsRequired()
                    .HasMaxLength(255)
                    .ValueGeneratedNever();
            });

            // Face rows link optionally to a person and an image. Deleted is an ordinary boolean
            // column, and no query filter is configured here, so rows flagged as deleted still
            // come back from queries unless callers exclude them.
            modelBuilder.Entity<Face>(cfg =>
            {
                cfg.ToTable("Face");

                cfg.HasKey(e => e.Id);

                // These three indexes let lookups by external id, by person and by image avoid a
                // table scan. None of them is unique, so the same ExternalId may appear on several
                // rows.
                cfg.HasIndex(e => e.ExternalId);
                cfg.HasIndex(e => e.PersonId);
                cfg.HasIndex(e => e.NordetiaImageId);

                cfg.Property(e => e.Id)
                    .ValueGeneratedOnAdd();
                cfg.Property(e => e.CreatedOn)
                    .ValueGeneratedNever();
                cfg.Property(e => e.Deleted)
                    .ValueGeneratedNever();
                cfg.Property(e => e.ExternalId)
                    .HasMaxLength(255);
                cfg.Property(e => e.Height)
                    .ValueGeneratedNever();
                cfg.Property(e => e.PersonId)
                    .ValueGeneratedNever();
                cfg.Property(e => e.Quality)
                    .ValueGeneratedNever();
                cfg.Property(e => e.Rotation)
                    .ValueGeneratedNever();
                cfg.Property(e => e.Source)
                    .ValueGeneratedNever();
                // Corresponds to the non-null boolean column added by the SuggestionCandidate
                // migration, where existing faces received false.
                cfg.Property(e => e.SuggestionCandidate)
                    .ValueGeneratedNever();
                cfg.Property(e => e.ThumbnailId)
                    .ValueGeneratedNever();
                cfg.Property(e => e.NordetiaImageId)
                    .ValueGeneratedNever();
                cfg.Property(e => e.Width)
                    .ValueGeneratedNever();
                cfg.Property(e => e.X)
                    .ValueGeneratedNever();
                cfg.Property(e => e.Y)
                    .ValueGeneratedNever();

                // No delete behaviour is set here, so EF's convention for this relationship
                // applies. PersonId and NordetiaImageId are nullable, so a face can exist without a
                // person or image.
                cfg.HasOne(e => e.Person)
                    .WithMany(e => e.Faces)
                    .HasForeignKey(e => e.PersonId);
                cfg.HasOne(e => e.NordetiaImage)
                    .WithMany(e=>e.Faces)
                    .HasForeignKey(e => e.NordetiaImageId);
            });

            // Each rule belongs to exactly one LibraryFolder through the non-nullable FolderId.
            // FileType, FolderId and Propagation are stored as int columns.
            modelBuilder.Entity<FileTypeRule>(cfg =>
            {
                cfg.ToTable("FileTypeRule");

                cfg.HasKey(e => e.Id);

                cfg.HasIndex(e => e.FolderId);

                cfg.Property(e => e.Id)
                    .ValueGeneratedOnAdd();
                cfg.Property(e => e.FileType)
                    .HasColumnType("int");
                cfg.Property(e => e.FolderId)
                    .ValueGeneratedNever()
                    .HasColumnType("int");
                cfg.Property(e => e.IsIncluded)
                    .ValueGeneratedNever();
                cfg.Property(e => e.Propagation)
                    .HasColumnType("int");

                // With ClientSetNull and a required FolderId, EF cannot null the key of a tracked
                // rule when its folder is deleted, and the database constraint does not cascade
                // either. Remove or reassign a folder's rules before deleting the folder.
                cfg.HasOne(e => e.Folder)
                    .WithMany(e => e.FileTypeRules)
                    .HasForeignKey(e=>e.FolderId)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            // Links a file on disk to a library and to the image entity it holds. The image side
            // is one-to-many, so several ImageFile rows may point at the same NordetiaImage.
            modelBuilder.Entity<ImageFile>(cfg =>
            {
                cfg.ToTable("ImageFile");

                cfg.HasKey(v => v.Id);

                cfg.HasIndex(e => e.NordetiaImageId);
                // The composite unique index lets a path occur once per library. For example,
                // library 1 and library 2 may both hold "a/b.jpg", but the database rejects a
                // second insert of that path into library 1.
                cfg.HasIndex(e => new {e.LibraryId, e.Path}).IsUnique();

                cfg.Property(v => v.Id)
                    .ValueGeneratedOnAdd();
                cfg.Property(v => v.FileCreationTimeUtc)
                    .ValueGeneratedNever();
                cfg.Property(v => v.FileLastWriteTimeUtc)
                    .ValueGeneratedNever();
                cfg.Property(v => v.LastScannedDate)
                    .ValueGeneratedNever();
                cfg.Property(v => v.LibraryId)
                    .ValueGeneratedNever();
                cfg.Property(v => v.Name)
                    .IsRequired()
                    .HasMaxLength(255);
                cfg.Property(v => v.SidecarFileLastWriteTimeUtc)
                    .ValueGeneratedNever();

                // Both foreign keys here are required and use ClientSetNull. While tracked
                // ImageFile rows still reference a library or an image, deleting that principal
                // does not cascade; remove the files first.
                cfg.HasOne(e => e.Library)
                    .WithMany(e => e.ImageFiles)
                    .HasForeignKey(c => c.LibraryId)
                    .OnDelete(DeleteBehavior.ClientSetNull);
                cfg.HasOne(e => e.NordetiaImage)
                    .WithMany(e => e.ImageFiles)
                    .HasForeignKey(e => e.NordetiaImageId)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            modelBuilder.Entity<Keyword>(cfg =>
            {
                cfg.ToTable("Keyword");

                cfg.HasKey(v => v.Id);

                cfg.Property(v => v.Id)
                    .ValueGeneratedOnAdd();
                cfg.Property(v => v.CreateDate)
                    .ValueGeneratedNever();
            });

            // Path allows up to 8192 characters and has no index, so two libraries may be
            // registered with the same path.
            modelBuilder.Entity<Library>(cfg =>
            {
                cfg.ToTable("Library");

                cfg.HasKey(v => v.Id);

                cfg.Property(v => v.Id)
                    .ValueGeneratedOnAdd();
                cfg.Property(v => v.CreatedOn)
                    .ValueGeneratedNever();
                cfg.Property(v => v.LiveFolderMonitoring)
                    .ValueGeneratedNever();
                cfg.Property(v=>v.Path)
                    .IsRequired()
                    .HasMaxLength(8192);
            });

            // Folders form a tree inside a library. ParentId points at another LibraryFolder, and
            // both Library and the parent folder expose their children through a collection named
            // Folders.
            modelBuilder.Entity<LibraryFolder>(cfg =>
            {
                cfg.ToTable("LibraryFolder");

                cfg.HasKey(t => t.Id);

                cfg.HasIndex(e => e.LibraryId);
                cfg.HasIndex(e => e.ParentId);

                cfg.Property(e => e.Id)
                    .ValueGeneratedOnAdd();
                cfg.Property(e => e.IsIncluded)
                    .ValueGeneratedNever();
                cfg.Property(e => e.LibraryId)
                    .ValueGeneratedNever();
                cfg.Property(e => e.Name)
                    .HasMaxLength(260);
                cfg.Property(e => e.Removed)
                    .ValueGeneratedNever();

                // LibraryId is nullable. When a library is deleted, ClientSetNull clears LibraryId
                // on its tracked folders instead of removing them.
                cfg.HasOne(e => e.Library)
                    .WithMany(e=>e.Folders)
                    .HasForeignKey(e => e.LibraryId)
                    .OnDelete(DeleteBehavior.ClientSetNull);
                // This relationship is self-referencing. Root folders have a null ParentId, and
                // deleting a folder nulls ParentId on its tracked children, which turns them into
                // roots rather than deleting them.
                cfg.HasOne(e => e.Parent)
                    .WithMany(e => e.Folders)
                    .HasForeignKey(e => e.ParentId)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            // Name pattern rules attach to a folder in the same way as FileTypeRule. Effect,
            // PatternType, Propagation and TargetType are nullable values stored as int columns.
            modelBuilder.Entity<NamePatternRule>(cfg =>
            {
                cfg.ToTable("NamePatternRule");

                cfg.HasKey(e => e.Id);

                cfg.HasIndex(e => e.FolderId);

                cfg.Property(e => e.Id)
                    .ValueGeneratedOnAdd();
                cfg.Property(e => e.Effect)
                    .HasColumnType("int");
                cfg.Property(e => e.FolderId)
                    .ValueGeneratedNever()
                    .HasColumnType("int");
                cfg.Property(e => e.Pattern)
                    .ValueGeneratedNever();
                cfg.Property(e => e.PatternType)
                    .HasColumnType("int");
                // PrecedenceRank is a plain integer column with no index or uniqueness, so two
                // rules on one folder may share a rank, and any ordering by it has to break ties
                // itself.
                cfg.Property(e => e.PrecedenceRank)
                    .ValueGeneratedNever();
                cfg.Property(e => e.Propagation)
                    .HasColumnType("int");
                cfg.Property(e => e.TargetType)
                    .HasColumnType("int");

                // As with FileTypeRule, FolderId is required. Tracked rules therefore have to be
                // removed before their folder can be deleted.
                cfg.HasOne(e => e.Folder)
                    .WithMany(e => e.NamePatternRules)
                    .HasForeignKey(e => e.FolderId)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            // A person has no foreign keys of its own; faces and suggestions point to it.
            // ThumbnailId is a bare nullable long with no relationship declared, so nothing checks
            // that it refers to an existing row.
            modelBuilder.Entity<Person>(cfg =>
            {
                cfg.ToTable("Person");

                cfg.HasKey(v => v.Id);

                cfg.Property(v => v.Id)
                    .ValueGeneratedOnAdd();
                cfg.Property(v => v.CreateDate)
                    .ValueGeneratedNever();
                cfg.Property(v => v.ExternalClusterId)
                    .HasMaxLength(10)
                    .ValueGeneratedNever();
                cfg.Property(v => v.IdentificationStatus)
                    .ValueGeneratedNever();
                cfg.Property(v => v.Name)
                    .HasMaxLength(255)
                    .ValueGeneratedNever();
                cfg.Property(v => v.ThumbnailId)
                    .ValueGeneratedNever();
            });

            // EventData has no length limit set. TriggerOnDate and LastTriggeredOnDate are
            // nullable, so an event may exist with no trigger time at all.
            modelBuilder.Entity<ScheduledEvent>(cfg =>
            {
                cfg.ToTable("ScheduledEvent");

                cfg.HasKey(v => v.Id);

                cfg.Property(v => v.Id)
                    .ValueGeneratedOnAdd();
                cfg.Property(v => v.Active)
                    .ValueGeneratedNever();
                cfg.Property(v => v.CreatedOn)
                    .ValueGeneratedNever();
                cfg.Property(v => v.EventData)
                    .ValueGeneratedNever();
                cfg.Property(v => v.EventType)
                    .ValueGeneratedNever();
                cfg.Property(v => v.LastTriggeredOnDate)
                    .ValueGeneratedNever();
                cfg.Property(v => v.TriggerOnDate)
                    .ValueGeneratedNever();
            });

            modelBuilder.Entity<ScheduledJob>(cfg =>
            {
                cfg.ToTable("ScheduledJob");

                cfg.HasKey(v => v.Id);

                cfg.Property(v=>v.Id)
                    .ValueGeneratedOnAdd();
                cfg.Property(v=>v.JobData)
                    .ValueGeneratedNever();
                cfg.Property(v=>v.JobType)
                    .HasMaxLength(100)
                    .ValueGeneratedNever();
                cfg.Property(v=>v.LastCompletedTime)
                    .ValueGeneratedNever();
                cfg.Property(v=>v.LastStartTime)
                    .ValueGeneratedNever();
                // LibraryId is only a plain nullable column here, with no relationship to Library
                // configured. Deleting a library therefore leaves its jobs holding the old id.
                cfg.Property(v=>v.LibraryId)
                    .ValueGeneratedNever();
                cfg.Property(v=>v.Name)
                    .IsRequired()
                    .HasMaxLength(255)
                    .ValueGeneratedNever();
                cfg.Property(v=>v.NextScheduledExecuteTime)
                    .ValueGeneratedNever();
            });

            // No explicit Id configuration appears here. By EF convention the long Id key is still
            // generated on insert, just like the explicitly configured keys elsewhere. Several
            // Export flags are nullable booleans, while ExportImageMetadata and
            // ExportNamesAsKeywords are not, so readers of the nullable flags must decide what
            // null means.
            modelBuilder.Entity<Settings>(cfg =>
            {
                cfg.ToTable("Settings");

                cfg.HasKey(v => v.Id);

                cfg.Property(v => v.CpuThrottlingFactor)
                    .ValueGeneratedNever();
                cfg.Property(v => v.ExifKeywordDelimiter)
                    .ValueGeneratedNever();
                cfg.Property(v=>v.ExportDateTimeTaken)
                    .ValueGeneratedNever();
                cfg.Property(v=>v.ExportDescription)
                    .ValueGeneratedNever();
                cfg.Property(v=>v.ExportGeoCoordinates)
                    .ValueGeneratedNever();
                cfg.Property(v=>v.ExportImageMetadata)
                    .ValueGeneratedNever();
                cfg.Property(v=>v.ExportKeywords)
                    .ValueGeneratedNever();
                cfg.Property(v=>v.ExportMicrosoftFaceRegions)
                    .ValueGeneratedNever();
                cfg.Property(v => v.ExportMWGFaceRegions)
                    .ValueGeneratedNever();
                cfg.Property(v => v.ExportNamesAsKeywords)
                    .ValueGeneratedNever();
                cfg.Property(v => v.ExportTitle)
                    .ValueGeneratedNever();
                cfg.Property(v => v.FaceLocateSetting)
                    .ValueGeneratedNever();
                cfg.Property(v => v.LoggingLevel)
                    .ValueGeneratedNever();
                cfg.Property(v => v.MinimumSuggestionFaceQualityScore)
                    .ValueGeneratedNever();
                cfg.Property(v => v.RunNordetiaOnSystemStartup)
                    .ValueGeneratedNever();
            });

            // A suggestion ties one face to one proposed person and to an image. All three foreign
            // keys are non-nullable longs.
            modelBuilder.Entity<Suggestion>(cfg =>
            {
                cfg.ToTable("Suggestion");

                cfg.HasKey(v => v.Id);

                // The unique FaceId index allows at most one suggestion per face, matching the
                // one-to-one relationship below. For example, inserting a second suggestion for
                // face 42 fails in the database.
                cfg.HasIndex(v => v.FaceId)
                    .IsUnique();
                cfg.HasIndex(v => v.PersonId);
                cfg.HasIndex(v => v.NordetiaImageId);

                cfg.Property(v => v.Id)
                    .ValueGeneratedOnAdd();
                cfg.Property(v => v.CreateDate)
                    .ValueGeneratedNever();
                cfg.Property(v => v.FaceId)
                    .ValueGeneratedNever();
                cfg.Property(v => v.PersonId)
                    .ValueGeneratedNever();
                cfg.Property(v => v.NordetiaImageId)
                    .ValueGeneratedNever();

                // HasForeignKey<Suggestion> makes Suggestion the dependent side of the one-to-one.
                // FaceId therefore lives on this table, and Face carries no suggestion column.
                cfg.HasOne(v => v.Face)
                    .WithOne(v => v.Suggestion)
                    .HasForeignKey<Suggestion>(v => v.FaceId)
                    .OnDelete(DeleteBehavior.ClientSetNull);
                // A suggestion points to the proposed person and, separately, to the image.
                // NordetiaImageId is stored alongside FaceId, so the two can disagree unless the writer
                // keeps them consistent.
                cfg.HasOne(v => v.Person)
                    .WithMany(e => e.Suggestions)
                    .HasForeignKey(e => e.PersonId)
                    .OnDelete(DeleteBehavior.ClientSetNull);
                cfg.HasOne(v => v.NordetiaImage)
                    .WithMany(v => v.Suggestions)
                    .HasForeignKey(v => v.NordetiaImageId)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            // Faces, image files, suggestions and keyword links all reference this entity by
            // NordetiaImageId, and none of those relationships cascades on delete. Dependents must
            // be dealt with before an image row can go.
            modelBuilder.Entity<NordetiaImage>(cfg =>
            {
                cfg.ToTable("NordetiaImage");

                cfg.HasKey(v => v.Id);

                cfg.Property(t => t.Id)
                    .ValueGeneratedOnAdd();

                cfg.Property(v => v.AddressCity)
                    .HasMaxLength(255);
                cfg.Property(v => v.AddressCountry)
                    .HasMaxLength(255);
                cfg.Property(v => v.AddressLine)
                    .HasMaxLength(255);
                cfg.Property(v => v.AddressRegion)
                    .HasMaxLength(255);
                cfg.Property(v => v.CreatedOn)
                    .ValueGeneratedNever();
                cfg.Property(v => v.Description)
                    .HasMaxLength(2000);
                cfg.Property(v => v.ExifOrientation)
                    .ValueGeneratedNever();
                cfg.Property(v => v.FileSize)
                    .ValueGeneratedNever();
                // These GPS properties map to columns with a Created suffix. Renaming the
                // properties leaves the columns alone, while changing these strings would rename
                // the columns in the next migration.
                cfg.Property(v => v.GpsLatLocation)
                    .HasColumnName("GpsLatLocationCreated");
                cfg.Property(v => v.GpsLonLocation)
                    .HasColumnName("GpsLonLocationCreated");
                cfg.Property(v => v.Height)
                    .ValueGeneratedNever();
                cfg.Property(v => v.ImageDate)
                    .ValueGeneratedNever();
                cfg.Property(v => v.ImageMetadataDate)
                    .ValueGeneratedNever();
                cfg.Property(v => v.MetadataProcessed)
                    .ValueGeneratedNever();
                cfg.Property(v => v.MetadataVersion)
                    .ValueGeneratedNever();
                cfg.Property(v => v.Name)
                    .IsRequired()
                    .HasMaxLength(255);
                cfg.Property(v => v.PixelHash)
                    .ValueGeneratedNever();
                cfg.Property(v => v.Processed)
                    .ValueGeneratedNever();
                cfg.Property(v => v.ProcessedDate)
                    .ValueGeneratedNever();
                cfg.Property(v => v.Status)
                    .ValueGeneratedNever();
                cfg.Property(v => v.Title)
                    .HasMaxLength(512);
                cfg.Property(v => v.Type)
                    .ValueGeneratedNever();
                cfg.Property(v => v.Version)
                    .ValueGeneratedNever();
                cfg.Property(v => v.Width)
                    .ValueGeneratedNever();
            });

            // Each join row links an image to a keyword and has its own surrogate Id. No unique
            // index covers the KeywordId and NordetiaImageId pair, so the same keyword can be
            // attached to one image twice.
            modelBuilder.Entity<NordetiaImageKeyword>(cfg =>
            {
                cfg.ToTable("NordetiaImageKeyword");

                cfg.HasKey(v => v.Id);

                cfg.HasIndex(v => v.KeywordId);
                cfg.HasIndex(v => v.NordetiaImageId);

                cfg.Property(v => v.Id)
                    .ValueGeneratedOnAdd();
                cfg.Property(v => v.KeywordId)
                    .ValueGeneratedNever();
                cfg.Property(v => v.NordetiaImageId)
                    .ValueGeneratedNever();

                cfg.HasOne(v => v.Keyword)
                    .WithMany(v => v.NordetiaImageKeywords)
                    .HasForeignKey(v => v.KeywordId)
                    .OnDelete(DeleteBehavior.ClientSetNull);
                cfg.HasOne(v => v.NordetiaImage)
                    .WithMany(v => v.NordetiaImageKeywords)
                    .HasForeignKey(v => v.NordetiaImageId)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            // Acts as a key/value store. The string Key is the primary key and is capped at 100
            // characters, so each key occurs at most once, with a BuildNumber and a value of up to
            // 1024 characters beside it.
            modelBuilder.Entity<UpgradeSetting>(cfg =>
            {
                cfg.ToTable("UpgradeSetting");

                cfg.HasKey(v => v.Key);

                cfg.Property(v => v.Key)
                    .HasMaxLength(100)
                    .ValueGeneratedOnAdd();
                cfg.Property(v => v.BuildNumber)
                    .ValueGeneratedNever();
                cfg.Property(v=>v.Value)
                    .HasMaxLength(1024);
            });


        }
    }
}
