using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite;
using Nordetia.Repository;

#pragma warning disable 219, 612, 618

namespace Nordetia.Repository.Migrations
{
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20251116140000_AddExportSettingsColumns")]
    partial class AddExportSettingsColumns
    {
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.6-servicing-10079");
#pragma warning restore 612, 618
        }
    }
}
