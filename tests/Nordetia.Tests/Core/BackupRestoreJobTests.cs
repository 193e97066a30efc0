// Job 11: backup and restore through IDataBackupAndRestoreService, as DataBackupDialogViewModel and
// DataRestoreDialogViewModel call it.
using System.IO.Compression;
using Nordetia.Core.Services.DataStore;
using Nordetia.Core.Services.Entities;
using Xunit;

namespace Nordetia.Tests.Core;

[Collection(CoreContainer.Collection)]
public class BackupRestoreJobTests
{
    [Fact]
    public async Task A_change_made_after_the_backup_is_gone_after_restoring_it()
    {
        using var c = new CoreContainer();
        c.Jpeg("first/a.jpg");
        c.Jpeg("second/b.jpg");
        var libraries = c.Resolve<ILibraryService>();
        await libraries.Initialize();
        await libraries.AddLibrary(Path.Combine(c.Photos, "first"));
        var backups = Directory.CreateDirectory(Path.Combine(c.Root, "backups")).FullName;
        var service = c.Resolve<IDataBackupAndRestoreService>();

        await service.CreateDataBackupArchive(backups, "TagThatPhotoBackup");
        var archive = Assert.Single(Directory.GetFiles(backups, "TagThatPhotoBackup_*.bak"));
        using (var zip = ZipFile.OpenRead(archive))
            Assert.Contains(zip.Entries, e => e.Name == "manifest.txt");
        Assert.True(service.ArchiveIsValid(archive));

        await libraries.AddLibrary(Path.Combine(c.Photos, "second"));
        Assert.Equal(2, c.Read(db => db.Libraries.Count()));

        Assert.True(service.ArchiveIsValid(archive)); // DataRestoreDialogViewModel enables OK only then
        await service.RestoreFromArchive(archive);
        Assert.Equal(new[] { Path.Combine(c.Photos, "first") }, c.Read(db => db.Libraries.Select(l => l.Path).ToList()));
    }

    [Fact]
    public async Task A_missing_or_foreign_archive_is_refused_and_the_catalogue_kept()
    {
        using var c = new CoreContainer();
        var service = c.Resolve<IDataBackupAndRestoreService>();
        var foreign = Path.Combine(c.Root, "foreign.bak");
        using (var zip = ZipFile.Open(foreign, ZipArchiveMode.Create))
            zip.CreateEntry("manifest.txt");

        Assert.False(service.ArchiveIsValid(foreign));
        Assert.False(service.ArchiveIsValid(Path.Combine(c.Root, "none.bak")));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RestoreFromArchive(Path.Combine(c.Root, "none.bak")));
        await Assert.ThrowsAsync<Exception>(() => service.RestoreFromArchive(foreign));
        Assert.Equal(1, c.Read(db => db.Settings.Count()));

        // Backing up into a folder that does not exist fails before anything is written.
        await Assert.ThrowsAsync<Exception>(() => service.CreateDataBackupArchive(Path.Combine(c.Root, "nowhere")));
    }
}
