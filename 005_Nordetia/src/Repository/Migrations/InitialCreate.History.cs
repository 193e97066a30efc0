/*
 * Defines the migration step that creates the History table through Entity Framework Core's
 * MigrationBuilder, with SQLite-specific autoincrement on its key column.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using System;

namespace Nordetia.Repository.Migrations
{
    /// <summary>
    /// Binds this migration to NordetiaDataContext.
    /// </summary>
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20181015210408_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// Up runs when the database is migrated forward past this migration's identifier, and adds
        /// the table in one CreateTable call.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id is a non-nullable long that SQLite generates. Bytes is a nullable string capped
            // at 255 characters. Deleted, Timestamp and the five Reserved columns are
            // non-nullable. The three long time columns accept null.
            migrationBuilder.CreateTable(
                name: "History",
                columns: table => new
                {
                    Id = table.Column<long>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Bytes = table.Column<string>(maxLength: 255, nullable: true),
                    Deleted = table.Column<int>(nullable: false),
                    Reserved0 = table.Column<int>(nullable: false),
                    Reserved1 = table.Column<int>(nullable: false),
                    Reserved2 = table.Column<int>(nullable: false),
                    Reserved3 = table.Column<float>(nullable: false),
                    Reserved4 = table.Column<int>(nullable: false),
                    RunningTime = table.Column<long>(nullable: true),
                    SecondsElapsed = table.Column<long>(nullable: true),
                    SecondsRemaining = table.Column<long>(nullable: true),
                    Timestamp = table.Column<DateTime>(nullable: false)
                },
                constraints: table => { });
        }
    }
}
