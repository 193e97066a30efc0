using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20211021143043_FaceThumbnailWidthSetting")]
    public partial class FaceThumbnailWidthSetting : Migration
    {
        /// <summary>
        /// Records the model this migration targets. EF Core compares the next model change against
        /// it to work out the next migration's operations, so it should change only together with a
        /// migration.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Records which EF Core tooling version produced this model. It is metadata only and
            // creates no table or column.
            modelBuilder.HasAnnotation("ProductVersion", "5.0.10");

            // Both site columns are required. An insert with either one null fails the NOT NULL
            // constraint instead of storing an empty row.
            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    b.Property<long>("nordetia_id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("china_site")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("global_site")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.HasKey("nordetia_id");

                    b.ToTable("ar_api_configs");
                });

            // person_id, image_id and suggestion_id are nullable, so a face can exist before it is
            // assigned to a person or linked to a suggestion.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.Property<long>("nordetia_id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("date_created");

                    b.Property<bool>("ar_match");

                    b.Property<string>("encoded_face")
                        .HasMaxLength(255);

                    b.Property<int>("height");

                    b.Property<long?>("person_id");

                    b.Property<float?>("match_threshold");

                    b.Property<float>("pos_x");

                    b.Property<int>("pos_y");

                    b.Property<long?>("image_id");

                    b.Property<long?>("suggestion_id");

                    b.Property<int>("user_reject_count");

                    b.Property<int>("width");

                    b.Property<int>("rotation");

                    b.HasKey("nordetia_id");

                    // Indexed so that lookups by encoded_face avoid a full scan of faces. The
                    // index is not unique, so duplicate encodings are allowed.
                    b.HasIndex("encoded_face");

                    b.HasIndex("person_id");

                    b.HasIndex("suggestion_id");

                    b.ToTable("faces");
                });

            // file_type is nullable and stored as an int column, so a rule can exist without a
            // specific file type.
            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    b.Property<int>("nordetia_id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("action");

                    b.Property<int>("file_import_rule_group_id");

                    b.Property<bool>("active");

                    b.Property<int?>("file_type")
                        .HasColumnType("int");

                    b.HasKey("nordetia_id");

                    b.HasIndex("file_import_rule_group_id");

                    b.ToTable("file_type_rules");
                });

            // Each row is one file on disk pointing at one images row through db_image_id. Several
            // files may share the same image.
            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.Property<long>("nordetia_id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("date_created");

                    b.Property<DateTime>("date_modified");

                    b.Property<DateTime?>("date_verified");

                    b.Property<long>("library_folder_id");

                    b.Property<string>("file_name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("file_path")
                        .IsRequired()
                        .HasMaxLength(4096);

                    b.Property<DateTime?>("file_scan_at");

                    b.Property<long>("db_image_id");

                    b.HasKey("nordetia_id");

                    b.HasIndex("db_image_id");

                    // A path may appear only once within a given library_folder_id. The same path
                    // under a different folder id is still allowed, and a duplicate insert fails.
                    b.HasIndex("library_folder_id", "file_path")
                        .IsUnique();

                    b.ToTable("files");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>("nordetia_id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("date_created");

                    b.Property<string>("text");

                    b.HasKey("nordetia_id");

                    b.ToTable("keywords");
                });

            // Libraries carry a deleted flag, so removal can be recorded on the row rather than by
            // deleting it.
            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>("nordetia_id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("date_created");

                    b.Property<bool>("deleted");

                    b.Property<string>("name")
                        .IsRequired()
                        .HasMaxLength(8192);

                    b.HasKey("nordetia_id");

                    b.ToTable("libraries");
                });

            // A folder can point at another folder through version_of_id. The nullable value
            // leaves top-level folders with no parent.
            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    b.Property<int>("nordetia_id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("clone");

                    b.Property<long?>("library_id");

                    // Capped at 260 characters, which is shorter than files.file_path (4096). A
                    // longer folder location cannot be stored here.
                    b.Property<string>("location")
                        .HasMaxLength(260);

                    b.Property<int?>("version_of_id");

                    b.Property<bool>("watched");

                    b.HasKey("nordetia_id");

                    b.HasIndex("library_id");

                    b.HasIndex("version_of_id");

                    b.ToTable("library_folders");
                });

            // Unlike LibraryFolder.version_of_id, version_of_id here is not nullable, so every
            // naming rule must belong to a folder.
            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    b.Property<int>("nordetia_id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("format_str");

                    b.Property<int?>("namer")
                        .HasColumnType("int");

                    b.Property<int>("version_of_id");

                    b.Property<string>("xform");

                    b.Property<int?>("xmethod")
                        .HasColumnType("int");

                    b.Property<int>("xorigin");

                    b.Property<int?>("file_type")
                        .HasColumnType("int");

                    b.Property<int?>("xtarget")
                        .HasColumnType("int");

                    b.HasKey("nordetia_id");

                    b.HasIndex("version_of_id");

                    b.ToTable("name_pattern_rules");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>("nordetia_id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("date_created");

                    b.Property<string>("encoded_head_shot")
                        .HasMaxLength(10);

                    b.Property<int>("face_id");

                    b.Property<string>("full_name")
                        .HasMaxLength(255);

                    b.Property<long?>("key_person_id");

                    b.HasKey("nordetia_id");

                    b.ToTable("people");
                });

            // frequency_in_days and the last and next timestamps describe a recurring event. A
            // null next_scheduled_at means no run has been scheduled yet.
            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledEvent", b =>
                {
                    b.Property<int>("nordetia_id")
                        .ValueGeneratedOnAdd();

                    b.Property<bool>("active");

                    b.Property<DateTime>("date_created");

                    b.Property<string>("event_type");

                    b.Property<int>("frequency_in_days");

                    b.Property<DateTime?>("last_scheduled_at");

                    b.Property<DateTime?>("next_scheduled_at");

                    b.HasKey("nordetia_id");

                    b.ToTable("scheduled_events");
                });

            // scheduled_event_id is nullable, so a job can exist without a recurring event.
            // file_name is required on every job.
            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", b =>
                {
                    b.Property<long>("nordetia_id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("args");

                    b.Property<int>("job_type")
                        .HasMaxLength(100);

                    b.Property<DateTime?>("last_failed_at");

                    b.Property<DateTime?>("last_finished_at");

                    b.Property<long?>("scheduled_event_id");

                    b.Property<string>("file_name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<DateTime?>("scheduled_start_at");

                    b.HasKey("nordetia_id");

                    b.ToTable("scheduled_jobs");
                });

            // This single settings table holds the display and filter state. Nullable bools such
            // as date_asc and no_filter allow a third, unset state alongside true and false.
            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>("nordetia_id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("current_item_index");

                    b.Property<string>("current_slideshow");

                    b.Property<bool?>("date_asc");

                    b.Property<bool?>("date_desc");

                    b.Property<bool?>("face_full");

                    b.Property<bool>("show_tagged");

                    b.Property<bool?>("face_half");

                    b.Property<bool?>("face_thumbnail");

                    b.Property<bool?>("in_correct_person");

                    b.Property<bool>("show_untagged");

                    b.Property<bool?>("no_filter");

                    // This is the column added by the Up step above, so the model and the
                    // migration stay in step.
                    b.Property<int>("face_thumbnail_width");

                    b.Property<int>("sort_mode");

                    // Nullable, so a fresh install can start with no library opened yet.
                    b.Property<int?>("last_opened_library_id");

                    b.Property<float>("sliding_interval");

                    b.Property<bool>("no_name");

                    b.HasKey("nordetia_id");

                    b.ToTable("user_settings");
                });

            // The unique index on face_id allows at most one suggestion per face, matching the
            // one-to-one relationship configured further below.
            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.Property<long>("nordetia_id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("date_created");

                    b.Property<long>("face_id");

                    b.Property<long>("image_id");

                    b.Property<long>("person_id");

                    b.HasKey("nordetia_id");

                    b.HasIndex("face_id")
                        .IsUnique();

                    b.HasIndex("image_id");

                    b.HasIndex("person_id");

                    b.ToTable("suggestions");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImage", b =>
                {
                    b.Property<long>("nordetia_id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("Artist")
                        .HasMaxLength(255);

                    b.Property<string>("Copyright")
                        .HasMaxLength(255);

                    b.Property<string>("Description")
                        .HasMaxLength(255);

                    b.Property<string>("EquipmentModel")
                        .HasMaxLength(255);

                    b.Property<DateTime>("date_created");

                    b.Property<string>("encoded_thumbnail_data")
                        .HasMaxLength(2000);

                    b.Property<int>("rating");

                    b.Property<long>("ml_tag");

                    // The property name differs from the column name only in case. HasColumnName
                    // keeps the stored column lowercase like the other columns.
                    b.Property<double?>("Latitude")
                        .HasColumnName("latitude");

                    b.Property<double?>("Longitude")
                        .HasColumnName("longitude");

                    b.Property<int>("height");

                    b.Property<DateTime?>("last_analyzed_at");

                    b.Property<DateTime?>("date_modified");

                    b.Property<int>("orientation");

                    b.Property<int>("status");

                    // original_file_name is required, while original_file_path is optional and
                    // limited to 512 characters.
                    b.Property<string>("original_file_name")
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>("format");

                    b.Property<int>("face_count");

                    b.Property<DateTime?>("date_taken");

                    b.Property<int>("version");

                    b.Property<string>("original_file_path")
                        .HasMaxLength(512);

                    b.Property<int>("width");

                    b.Property<int>("bit_depth");

                    b.Property<int>("rejections_count");

                    b.HasKey("nordetia_id");

                    b.ToTable("images");
                });

            // A join table linking images and keywords. No unique index covers the pair, so the
            // same keyword can be linked to one image more than once.
            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    b.Property<long>("nordetia_id")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("keyword_id");

                    b.Property<long>("nordetia_image_id");

                    b.HasKey("nordetia_id");

                    b.HasIndex("keyword_id");

                    b.HasIndex("nordetia_image_id");

                    b.ToTable("nordetia_image_keywords");
                });

            // The key is the CurrentVersion string rather than a numeric id, so only one row can
            // exist per version string.
            modelBuilder.Entity("Nordetia.Repository.Models.UpgradeSetting", b =>
                {
                    b.Property<string>("CurrentVersion")
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(100);

                    b.Property<int>("Skipcounter");

                    b.Property<string>("SkipedVersion")
                        .HasMaxLength(1024);

                    b.HasKey("CurrentVersion");

                    b.ToTable("upgrade_setting");
                });

            // Relationships are declared in a separate pass after all entities exist, so every
            // referenced type is already defined when a foreign key is set up.
            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    // No OnDelete is given and person_id is nullable. Deleting a person is then
                    // not configured to cascade to its faces.
                    b.HasOne("Nordetia.Repository.Models.Person", "person")
                        .WithMany("faces")
                        .HasForeignKey("person_id");

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "suggestion")
                        .WithMany("faces")
                        .HasForeignKey("suggestion_id");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.FileTypeRule", b =>
                {
                    // Cascade: deleting a library folder also deletes its file type rules.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "file_import_rule_group")
                        .WithMany("file_type_rules")
                        .HasForeignKey("file_import_rule_group_id")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    // Cascade: deleting the referenced principal row removes the files rows that
                    // point at it.
                    b.HasOne("Nordetia.Repository.Models.Library", "library")
                        .WithMany("image_files")
                        .HasForeignKey("library_folder_id")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting an image also deletes every files row linked to it through
                    // db_image_id.
                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "image")
                        .WithMany("image_files")
                        .HasForeignKey("db_image_id")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.LibraryFolder", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Library", "library")
                        .WithMany("library_folders")
                        .HasForeignKey("library_id")
                        .OnDelete(DeleteBehavior.Cascade);

                    // A self-reference with cascade. Deleting a folder also deletes the folders
                    // recorded as its versions, and in turn their versions.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "version_of")
                        .WithMany("versions")
                        .HasForeignKey("version_of_id")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NamePatternRule", b =>
                {
                    // Naming rules cascade with their folder, just like the file type rules
                    // configured above.
                    b.HasOne("Nordetia.Repository.Models.LibraryFolder", "version_of")
                        .WithMany("naming_rules")
                        .HasForeignKey("version_of_id")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    // Declared as one-to-one from the suggestion side, backed by the unique
                    // face_id index. Deleting a face removes its suggestion.
                    b.HasOne("Nordetia.Repository.Models.Face", "face")
                        .WithOne("suggestion")
                        .HasForeignKey("Nordetia.Repository.Models.Suggestion", "face_id")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Deleting either the person or the image removes the suggestions that
                    // reference it.
                    b.HasOne("Nordetia.Repository.Models.Person", "person")
                        .WithMany("suggestions")
                        .HasForeignKey("person_id")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "image")
                        .WithMany("suggestions")
                        .HasForeignKey("image_id")
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    // Deleting a keyword or an image removes only the link rows. The other side of
                    // each link is kept.
                    b.HasOne("Nordetia.Repository.Models.Keyword", "keyword")
                        .WithMany("nordetia_image_keywords")
                        .HasForeignKey("keyword_id")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", "nordetia_image")
                        .WithMany("nordetia_image_keywords")
                        .HasForeignKey("nordetia_image_id")
                        .OnDelete(DeleteBehavior.Cascade);
                });
#pragma warning restore 612, 618
        }
    }
}
