using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Platform;
using Nordetia.Tests.Core;
using Nordetia.ViewModels;
using Xunit;
using Strings = Nordetia.ViewModels.Resources.Strings;

namespace Nordetia.Tests.ViewModels;

[Collection(CoreContainer.Collection)]
public class ExportAndBackupDialogTests
{
    [Fact]
    public async Task Export_dialog_copies_the_photos_into_the_folder_chosen()
    {
        using var app = new CoreContainer();
        var photo = app.Jpeg("a.jpg");
        var libraries = app.Resolve<ILibraryService>();
        await libraries.Initialize();
        var library = await libraries.AddLibrary(app.Photos);
        var id = app.Resolve<IImageFileManagerService>().FileCreated(library, photo).ImageFile.Id;
        var dialog = app.ViewModel<ImageExportDialogViewModel, ImageExportDialogViewModelParameters>(new() { ImageIds = [id] });
        app.Dialogs.PickedPath = Directory.CreateDirectory(Path.Combine(app.Root, "out")).FullName;

        dialog.ChooseDestinationFolderCommand.Execute();
        dialog.OkCommand.Execute();

        Assert.True(await CoreContainer.WaitUntil(() => dialog.StepNumber == 2), dialog.ValidationErrorText);
        Assert.Equal(File.ReadAllBytes(photo), File.ReadAllBytes(Path.Combine(app.Dialogs.PickedPath, "a.jpg")));
    }

    [Fact]
    public async Task Export_dialog_shows_the_error_on_the_folder_step_when_the_export_fails()
    {
        using var app = new CoreContainer();
        await app.Resolve<ILibraryService>().Initialize();
        var dialog = app.ViewModel<ImageExportDialogViewModel, ImageExportDialogViewModelParameters>(new() { ImageIds = [] });
        app.Dialogs.PickedPath = Directory.CreateDirectory(Path.Combine(app.Root, "out")).FullName;
        dialog.ChooseDestinationFolderCommand.Execute();
        Directory.Delete(app.Dialogs.PickedPath); // the folder is gone by the time OK is pressed

        dialog.OkCommand.Execute();

        Assert.True(await CoreContainer.WaitUntil(() => dialog.StepNumber == 0 && !string.IsNullOrEmpty(dialog.ValidationErrorText)), "step " + dialog.StepNumber);
        Assert.True(dialog.IsOkButtonEnabled && dialog.IsCancelButtonEnabled);
    }

    [Fact]
    public void OK_before_a_folder_is_chosen_asks_for_one_in_the_export_and_backup_dialogs()
    {
        using var app = new CoreContainer();
        var export = app.ViewModel<ImageExportDialogViewModel, ImageExportDialogViewModelParameters>(new() { ImageIds = [] });
        var backup = app.ViewModel<DataBackupDialogViewModel>();

        export.OkCommand.Execute();
        backup.OkCommand.Execute();

        Assert.Equal(Strings.ImageExport_FolderPath_Required, export.ValidationErrorText);
        Assert.Equal(Strings.ImageExport_FolderPath_Required, backup.ValidationErrorText);
    }

    [Fact]
    public async Task Licence_expiry_reminder_links_open_the_licence_window_and_the_website()
    {
        using var app = new CoreContainer();
        LicenseExpiryReminderViewModel Reminder(LicenseExpiryReminderLinkDestinaton to) =>
            app.ViewModel<LicenseExpiryReminderViewModel, LicenseExpiryReminderViewModelParameters>(new() { LinkDestinaton = to });

        Reminder(LicenseExpiryReminderLinkDestinaton.LicenseDialog).LinkClickedCommand.Execute();
        Assert.True(await CoreContainer.WaitUntil(() => app.Views.Showing<LicenseViewModel>() != null, 5));
        Assert.Empty(app.Opened);

        Reminder(LicenseExpiryReminderLinkDestinaton.TagThatPhotoWebsite).LinkClickedCommand.Execute();
        Assert.True(await CoreContainer.WaitUntil(() => app.Opened.Length > 0, 5));
        Assert.Equal("https://product.example/plans", Assert.Single(app.Opened));
    }
}
