/*
 * An Entity Framework Core migration that adds a nullable LastSidecarWrite timestamp column to the
 * ImageFiles table, and removes it again when rolled back.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Nordetia.Repository.Migrations
{
    public partial class SidecarLastWrite : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no default and read as null until a write time is
            // stored.
            migrationBuilder.AddColumn<DateTime>(
                name: "LastSidecarWrite",
                table: "ImageFiles",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored timestamp in this column.
            migrationBuilder.DropColumn(
                name: "LastSidecarWrite",
                table: "ImageFiles");
        }
    }
}
