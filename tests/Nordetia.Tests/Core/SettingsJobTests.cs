// Job 15: settings saved and read back (SettingsViewModel's setters: ISettingsService.UpdateSettings; backup and
// cloud-backup settings through ISystemSettingsService), and ResetAllDataCommand run through the CommandManager.
using Nordetia.Core.Commands;
using Nordetia.Core.Commands.Special;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Platform;
using Xunit;

namespace Nordetia.Tests.Core;

[Collection(CoreContainer.Collection)]
public class SettingsJobTests
{
    [Fact]
    public async Task Settings_are_saved_and_read_back()
    {
        using var c = new CoreContainer();
        var settingsService = c.Resolve<ISettingsService>();
        var settings = settingsService.GetSettings();
        settings.CpuThrottlingFactor = 3;
        settings.ExportKeywords = false;
        settings.ExifKeywordDelimiter = "|";
        await settingsService.UpdateSettings(settings);

        var reread = settingsService.GetSettings(forceReload: true);
        Assert.NotSame(settings, reread);
        Assert.Equal((3, false, "|"), (reread.CpuThrottlingFactor, reread.ExportKeywords, reread.ExifKeywordDelimiter));
        Assert.Equal(700, settingsService.GetCpuSleepTime(reread)); // (10 - 3) × 100 ms

        var system = c.Resolve<ISystemSettingsService>();
        var folder = Directory.CreateDirectory(Path.Combine(c.Root, "backups")).FullName;
        system.SetLastSystemBackupParameters(folder, new DateTime(2024, 3, 15, 9, 30, 45));
        Assert.Equal(new DateTime(2024, 3, 15, 9, 30, 0), system.GetLastSystemBackupDateTime()); // kept to the minute
        Assert.Equal(folder, system.GetLastSystemBackupPath());
        system.SetCloudCatalogBackupEnabled(true);
        Assert.True(system.GetCloudCatalogBackupEnabled());
        system.SetCloudCatalogBackupEnabled(false);
        Assert.False(system.GetCloudCatalogBackupEnabled());
    }

    [Fact]
    public async Task Reset_all_data_deletes_the_catalogue_files()
    {
        using var c = new CoreContainer();
        c.Jpeg("a.jpg");
        await c.Resolve<ILibraryService>().Initialize();
        await c.Resolve<ILibraryService>().AddLibrary(c.Photos);
        Assert.True(File.Exists(Path.Combine(c.DataFolder, "nordetia.db")));
        // The running app has its face SDK processes started (App start-up: StartupSdkProcesses); the reset shuts
        // them down. The SDK folder sits next to the entry assembly (PlatformServices.SdkFolder); here it is the face SDK
        // stand-in's build, which carries the SDK's process names.
        StandInServer.Start("FaceSdkServer").Dispose(); // builds the stand-in when needed
        var sdk = c.Resolve<IPlatformServices>().SdkFolder;
        if (!Directory.Exists(sdk))
            Directory.CreateSymbolicLink(sdk, StandInServer.OutputFolder("FaceSdkServer"));
        await c.Resolve<IApplicationManagerService>().StartupSdkProcesses();

        Assert.True(await c.Resolve<ICommandManagerService>().Execute(new ResetAllDataCommand()), string.Join("; ", c.Dialogs.Shown));

        Assert.False(File.Exists(Path.Combine(c.DataFolder, "nordetia.db")));
        Assert.False(File.Exists(Path.Combine(c.DataFolder, "ttpthumbs.db")));
    }
}
