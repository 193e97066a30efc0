using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20190121155640_SettingsCpuThottle")]
    partial class SettingsCpuThottle
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation(StringTable.StringTable.GetResourceString(194836), StringTable.StringTable.GetResourceString(194868));

            modelBuilder.Entity("Nordetia.Repository.Models.ArApiConfig", b =>
                {
                    b.Property<long>(StringTable.StringTable.GetResourceString(197156))
                        .ValueGeneratedOnAdd();

                    b.Property<string>(StringTable.StringTable.GetResourceString(197794))
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>(StringTable.StringTable.GetResourceString(197810))
                        .IsRequired()
                        .HasMaxLength(255);

                    b.HasKey(StringTable.StringTable.GetResourceString(197156));

                    b.ToTable(StringTable.StringTable.GetResourceString(194072));
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.Property<long>(StringTable.StringTable.GetResourceString(197156))
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>(StringTable.StringTable.GetResourceString(197826));

                    b.Property<string>(StringTable.StringTable.GetResourceString(194942))
                        .HasMaxLength(255);

                    b.Property<int>(StringTable.StringTable.GetResourceString(197848));

                    b.Property<long?>(StringTable.StringTable.GetResourceString(194318));

                    b.Property<float>(StringTable.StringTable.GetResourceString(197864));

                    b.Property<int>(StringTable.StringTable.GetResourceString(197884));

                    b.Property<long?>(StringTable.StringTable.GetResourceString(197900));

                    b.Property<long?>(StringTable.StringTable.GetResourceString(194378));

                    b.Property<int>(StringTable.StringTable.GetResourceString(197926));

                    b.Property<int>(StringTable.StringTable.GetResourceString(33492));

                    b.Property<int>(StringTable.StringTable.GetResourceString(33498));

                    b.HasKey(StringTable.StringTable.GetResourceString(197156));

                    b.HasIndex(StringTable.StringTable.GetResourceString(194942));

                    b.HasIndex(StringTable.StringTable.GetResourceString(194318));

                    b.HasIndex(StringTable.StringTable.GetResourceString(194378));

                    b.ToTable(StringTable.StringTable.GetResourceString(59286));
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.Property<long>(StringTable.StringTable.GetResourceString(197156))
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>(StringTable.StringTable.GetResourceString(197940));

                    b.Property<long>(StringTable.StringTable.GetResourceString(194510));

                    b.Property<string>(StringTable.StringTable.GetResourceString(10644))
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>(StringTable.StringTable.GetResourceString(138242))
                        .IsRequired()
                        .HasMaxLength(4096);

                    b.Property<long>(StringTable.StringTable.GetResourceString(194378));

                    b.HasKey(StringTable.StringTable.GetResourceString(197156));

                    b.HasIndex(StringTable.StringTable.GetResourceString(194378));

                    b.HasIndex(StringTable.StringTable.GetResourceString(194510), StringTable.StringTable.GetResourceString(138242))
                        .IsUnique();

                    b.ToTable(StringTable.StringTable.GetResourceString(194202));
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Keyword", b =>
                {
                    b.Property<long>(StringTable.StringTable.GetResourceString(197156))
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>(StringTable.StringTable.GetResourceString(197982));

                    b.Property<string>(StringTable.StringTable.GetResourceString(45534));

                    b.HasKey(StringTable.StringTable.GetResourceString(197156));

                    b.ToTable(StringTable.StringTable.GetResourceString(194098));
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Library", b =>
                {
                    b.Property<long>(StringTable.StringTable.GetResourceString(197156))
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>(StringTable.StringTable.GetResourceString(197826));

                    b.Property<string>(StringTable.StringTable.GetResourceString(138242))
                        .IsRequired()
                        .HasMaxLength(8192);

                    b.HasKey(StringTable.StringTable.GetResourceString(197156));

                    b.ToTable(StringTable.StringTable.GetResourceString(194116));
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Person", b =>
                {
                    b.Property<long>(StringTable.StringTable.GetResourceString(197156))
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>(StringTable.StringTable.GetResourceString(197982));

                    b.Property<string>(StringTable.StringTable.GetResourceString(198006))
                        .HasMaxLength(10);

                    b.Property<int>(StringTable.StringTable.GetResourceString(198044));

                    b.Property<string>(StringTable.StringTable.GetResourceString(10644))
                        .HasMaxLength(255);

                    b.Property<long?>(StringTable.StringTable.GetResourceString(197900));

                    b.HasKey(StringTable.StringTable.GetResourceString(197156));

                    b.ToTable(StringTable.StringTable.GetResourceString(173698));
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ScheduledJob", b =>
                {
                    b.Property<long>(StringTable.StringTable.GetResourceString(197156))
                        .ValueGeneratedOnAdd();

                    b.Property<string>(StringTable.StringTable.GetResourceString(198088));

                    b.Property<int>(StringTable.StringTable.GetResourceString(198106))
                        .HasMaxLength(100);

                    b.Property<DateTime?>(StringTable.StringTable.GetResourceString(198124));

                    b.Property<DateTime?>(StringTable.StringTable.GetResourceString(198162));

                    b.Property<long?>(StringTable.StringTable.GetResourceString(194510));

                    b.Property<string>(StringTable.StringTable.GetResourceString(10644))
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<DateTime?>(StringTable.StringTable.GetResourceString(198192));

                    b.HasKey(StringTable.StringTable.GetResourceString(197156));

                    b.ToTable(StringTable.StringTable.GetResourceString(194134));
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Settings", b =>
                {
                    b.Property<long>(StringTable.StringTable.GetResourceString(197156))
                        .ValueGeneratedOnAdd();

                    b.Property<int>("cpuThrottle");

                    b.Property<bool>(StringTable.StringTable.GetResourceString(198244));

                    b.Property<int>(StringTable.StringTable.GetResourceString(198286));

                    b.Property<bool>(StringTable.StringTable.GetResourceString(198324));

                    b.HasKey(StringTable.StringTable.GetResourceString(197156));

                    b.ToTable("settings");
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.Property<long>(StringTable.StringTable.GetResourceString(197156))
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>(StringTable.StringTable.GetResourceString(197982));

                    b.Property<long>(StringTable.StringTable.GetResourceString(194576));

                    b.Property<long>(StringTable.StringTable.GetResourceString(194318));

                    b.Property<long>(StringTable.StringTable.GetResourceString(194378));

                    b.HasKey(StringTable.StringTable.GetResourceString(197156));

                    b.HasIndex(StringTable.StringTable.GetResourceString(194576))
                        .IsUnique();

                    b.HasIndex(StringTable.StringTable.GetResourceString(194318));

                    b.HasIndex(StringTable.StringTable.GetResourceString(194378));

                    b.ToTable(StringTable.StringTable.GetResourceString(194258));
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImage", b =>
                {
                    b.Property<long>(StringTable.StringTable.GetResourceString(197156))
                        .ValueGeneratedOnAdd();

                    b.Property<string>(StringTable.StringTable.GetResourceString(198370))
                        .HasMaxLength(255);

                    b.Property<string>(StringTable.StringTable.GetResourceString(198396))
                        .HasMaxLength(255);

                    b.Property<string>(StringTable.StringTable.GetResourceString(198428))
                        .HasMaxLength(255);

                    b.Property<string>(StringTable.StringTable.GetResourceString(198454))
                        .HasMaxLength(255);

                    b.Property<DateTime>(StringTable.StringTable.GetResourceString(197826));

                    b.Property<int>(StringTable.StringTable.GetResourceString(198484));

                    b.Property<long>(StringTable.StringTable.GetResourceString(198518));

                    b.Property<double?>(StringTable.StringTable.GetResourceString(198538));

                    b.Property<double?>(StringTable.StringTable.GetResourceString(198584));

                    b.Property<int>(StringTable.StringTable.GetResourceString(197848));

                    b.Property<DateTime?>(StringTable.StringTable.GetResourceString(198630));

                    b.Property<int>(StringTable.StringTable.GetResourceString(198652));

                    b.Property<int>(StringTable.StringTable.GetResourceString(198690));

                    b.Property<string>(StringTable.StringTable.GetResourceString(10644))
                        .IsRequired()
                        .HasMaxLength(255);

                    b.Property<string>(StringTable.StringTable.GetResourceString(198724));

                    b.Property<int>(StringTable.StringTable.GetResourceString(198746));

                    b.Property<DateTime?>(StringTable.StringTable.GetResourceString(198768));

                    b.Property<int>(StringTable.StringTable.GetResourceString(198798));

                    b.Property<int>(StringTable.StringTable.GetResourceString(55696));

                    b.Property<int>(StringTable.StringTable.GetResourceString(46130));

                    b.Property<int>(StringTable.StringTable.GetResourceString(197926));

                    b.HasKey(StringTable.StringTable.GetResourceString(197156));

                    b.ToTable(StringTable.StringTable.GetResourceString(194182));
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    b.Property<long>(StringTable.StringTable.GetResourceString(197156))
                        .ValueGeneratedOnAdd();

                    b.Property<long>(StringTable.StringTable.GetResourceString(194752));

                    b.Property<long>(StringTable.StringTable.GetResourceString(194378));

                    b.HasKey(StringTable.StringTable.GetResourceString(197156));

                    b.HasIndex(StringTable.StringTable.GetResourceString(194752));

                    b.HasIndex(StringTable.StringTable.GetResourceString(194378));

                    b.ToTable(StringTable.StringTable.GetResourceString(194224));
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Face", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Person", StringTable.StringTable.GetResourceString(173698))
                        .WithMany(StringTable.StringTable.GetResourceString(198814))
                        .HasForeignKey(StringTable.StringTable.GetResourceString(194318));

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", StringTable.StringTable.GetResourceString(194182))
                        .WithMany(StringTable.StringTable.GetResourceString(198814))
                        .HasForeignKey(StringTable.StringTable.GetResourceString(194378));
                });

            modelBuilder.Entity("Nordetia.Repository.Models.ImageFile", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Library", StringTable.StringTable.GetResourceString(194116))
                        .WithMany(StringTable.StringTable.GetResourceString(198828))
                        .HasForeignKey(StringTable.StringTable.GetResourceString(194510))
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", StringTable.StringTable.GetResourceString(194182))
                        .WithMany(StringTable.StringTable.GetResourceString(198828))
                        .HasForeignKey(StringTable.StringTable.GetResourceString(194378))
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.Suggestion", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Face", StringTable.StringTable.GetResourceString(59286))
                        .WithOne(StringTable.StringTable.GetResourceString(194258))
                        .HasForeignKey("Nordetia.Repository.Models.Suggestion", StringTable.StringTable.GetResourceString(194576))
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.Person", StringTable.StringTable.GetResourceString(173698))
                        .WithMany(StringTable.StringTable.GetResourceString(27744))
                        .HasForeignKey(StringTable.StringTable.GetResourceString(194318))
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", StringTable.StringTable.GetResourceString(194182))
                        .WithMany(StringTable.StringTable.GetResourceString(27744))
                        .HasForeignKey(StringTable.StringTable.GetResourceString(194378))
                        .OnDelete(DeleteBehavior.Cascade);
                });

            modelBuilder.Entity("Nordetia.Repository.Models.NordetiaImageKeyword", b =>
                {
                    b.HasOne("Nordetia.Repository.Models.Keyword", StringTable.StringTable.GetResourceString(194098))
                        .WithMany(StringTable.StringTable.GetResourceString(198852))
                        .HasForeignKey(StringTable.StringTable.GetResourceString(194752))
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("Nordetia.Repository.Models.NordetiaImage", StringTable.StringTable.GetResourceString(194182))
                        .WithMany(StringTable.StringTable.GetResourceString(198852))
                        .HasForeignKey(StringTable.StringTable.GetResourceString(194378))
                        .OnDelete(DeleteBehavior.Cascade);
                });
        }
    }
}
