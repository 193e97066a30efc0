/*
 * Drives a support-request form. It restores or saves the contact email and checks the
 * description, email, chosen attachments and estimated diagnostic sizes. On submit it creates a
 * ticket, uploads user files and then the optional logs and catalog archives, and finalizes the
 * ticket. Setters re-raise the properties that depend on them and SubmitCommand's can-execute, so
 * the submit button follows CanSubmit. All uploads share one UploadProgressTracker that turns
 * bytes into UploadPercent, and failed items are collected by name, offered one retry and listed
 * in the result. If no ticket id is obtained, a local archive is written instead and shown in the
 * file explorer.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Collections.ObjectModel;
using System.Net.Http;
using MvvmCross.Commands;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Licensing;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Utility;

namespace Nordetia.ViewModels;

public class ReportAProblemViewModel : NordetiaViewModel
{
    /// <summary>
    /// Sent as the Subject of every ticket this form creates.
    /// </summary>
    private const string DefaultSubject = "NORDETIA desktop support";
    /// <summary>
    /// Stored under LocalDataFolder; read by Initialize and overwritten at the start of every
    /// submit.
    /// </summary>
    private const string SavedEmailFileName = "report_problem_email.txt";

    private static readonly NLog.ILogger Logger = NLog.LogManager.GetCurrentClassLogger();

    private readonly ISupportTicketApi supportTicketApi;
    private readonly IDiagnosticPackageService diagnosticPackageService;
    private readonly ISupportRequestService supportRequestService;
    private readonly ILicenseManagerService licenseManagerService;
    private readonly IPlatformServices platformServices;
    private readonly IDialogService dialogService;

    private string email;
    private string description;

    // Opt-out (default on). NORDETIA-5: runtime nordetiaLogs.zip for support. NORDETIA-6: catalog snapshot (under 1 GB).
    private bool includeLogs = true;
    /// <summary>
    /// Starts unchecked, unlike includeLogs, so the catalog archive is only built and uploaded when
    /// the user opts in.
    /// </summary>
    private bool includeCatalog;
    /// <summary>
    /// True for the whole of SubmitAsync; CanSubmit reads it, which stops a second submit from
    /// starting while one runs.
    /// </summary>
    private bool isBusy;
    /// <summary>
    /// Once true the form is hidden through ShowForm and the status text survives the finally block
    /// of SubmitAsync.
    /// </summary>
    private bool submitted;
    private string ticketId;
    private string statusMessage;
    /// <summary>
    /// Set only when no ticket could be created and a local archive was written instead.
    /// </summary>
    private string fallbackPath;
    private string attachmentValidationMessage;
    /// <summary>
    /// Kept in 0–100 by the tracker callback built in CreateUploadTracker.
    /// </summary>
    private int uploadPercent;
    /// <summary>
    /// True from ResetProgress until the first byte-progress callback arrives, so the bar spins
    /// while the ticket is created and archives are built.
    /// </summary>
    private bool isUploadIndeterminate;

    private const long LogsEstimateHeadroomFactor = 3;
    private const long CatalogEstimateHeadroomFactor = 2;

    public ReportAProblemViewModel(
        ISupportTicketApi supportTicketApi,
        IDiagnosticPackageService diagnosticPackageService,
        ISupportRequestService supportRequestService,
        ILicenseManagerService licenseManagerService,
        IPlatformServices platformServices,
        IDialogService dialogService)
    {
        this.supportTicketApi = supportTicketApi;
        this.diagnosticPackageService = diagnosticPackageService;
        this.supportRequestService = supportRequestService;
        this.licenseManagerService = licenseManagerService;
        this.platformServices = platformServices;
        this.dialogService = dialogService;

        // The can-execute delegate reads CanSubmit, which is why every setter that feeds CanSubmit
        // also calls RaiseCanExecuteChanged.
        SubmitCommand = new MvxAsyncCommand(SubmitAsync, () => CanSubmit);
        CloseCommand = new MvxCommand(() => NavigationService.Close(this));
        // Copying is enabled only once a ticket id exists; the TicketId setter re-raises this.
        CopyTicketIdCommand = new MvxCommand(CopyTicketId, () => !string.IsNullOrEmpty(TicketId));
        AddFilesCommand = new MvxCommand(AddFiles);
        RemoveFileCommand = new MvxCommand<PendingSupportUserFile>(RemoveFile);
    }

    public override Task Initialize()
    {
        // Runs before the base initialization, so the email field is already filled when the view
        // binds.
        RestoreLastUsedEmail();
        return base.Initialize();
    }

    /// <summary>
    /// Prefers the email saved by the last submit and falls back to the licensee email. Read errors
    /// are only logged and also fall through to the licensee email. If neither value is valid,
    /// Email stays unset.
    /// </summary>
    private void RestoreLastUsedEmail()
    {
        try
        {
            var savedEmailPath = GetSavedEmailPath();
            if (File.Exists(savedEmailPath))
            {
                var savedEmail = File.ReadAllText(savedEmailPath);
                // A saved value that is empty or fails validation is ignored rather than shown;
                // whitespace around a valid address is trimmed before use.
                if (IsEmailValid(savedEmail))
                {
                    Email = savedEmail.Trim();
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Unable to read last used support email");
        }

        // May be null; IsEmailValid treats null as invalid, so no exception follows.
        var licenseEmail = licenseManagerService.GetLicenseeEmail();
        if (IsEmailValid(licenseEmail))
            Email = licenseEmail.Trim();
    }

    /// <summary>
    /// Called before the ticket request, so the email is remembered even when the submit later
    /// fails. A null email writes an empty file, which RestoreLastUsedEmail then ignores. Write
    /// errors are logged and never stop the submit.
    /// </summary>
    private void PersistLastUsedEmail()
    {
        try
        {
            // Creates the folder on first use; this does nothing when it already exists.
            Directory.CreateDirectory(platformServices.LocalDataFolder);
            File.WriteAllText(GetSavedEmailPath(), Email?.Trim() ?? string.Empty);
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Unable to save last used support email");
        }
    }

    private string GetSavedEmailPath()
    {
        return Path.Combine(platformServices.LocalDataFolder, SavedEmailFileName);
    }

    /// <summary>
    /// AddFiles keeps this list at no more than three entries; SubmitAsync uploads a snapshot of
    /// it.
    /// </summary>
    public ObservableCollection<PendingSupportUserFile> UserFiles { get; } = new();

    public IMvxAsyncCommand SubmitCommand { get; }
    public IMvxCommand CloseCommand { get; }
    public IMvxCommand CopyTicketIdCommand { get; }
    public IMvxCommand AddFilesCommand { get; }
    public IMvxCommand RemoveFileCommand { get; }

    public string Email
    {
        get => email;
        set
        {
            // EmailInvalid and CanSubmit are computed from Email, so they are re-raised by hand.
            SetProperty(ref email, value);
            RaisePropertyChanged(nameof(CanSubmit));
            RaisePropertyChanged(nameof(EmailInvalid));
            SubmitCommand.RaiseCanExecuteChanged();
        }
    }

    public string Description
    {
        get => description;
        set
        {
            SetProperty(ref description, value);
            RaisePropertyChanged(nameof(CanSubmit));
            SubmitCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IncludeLogs
    {
        get => includeLogs;
        set
        {
            // The size text and the cap flags all read the toggle, so each is re-raised to keep
            // the view in step.
            SetProperty(ref includeLogs, value);
            RaisePropertyChanged(nameof(EstimatedSizeText));
            RaisePropertyChanged(nameof(SizeOverCap));
            RaisePropertyChanged(nameof(LogsOverCap));
            RaisePropertyChanged(nameof(CanSubmit));
            SubmitCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IncludeCatalog
    {
        get => includeCatalog;
        set
        {
            SetProperty(ref includeCatalog, value);
            RaisePropertyChanged(nameof(EstimatedSizeText));
            RaisePropertyChanged(nameof(SizeOverCap));
            RaisePropertyChanged(nameof(CatalogOverCap));
            RaisePropertyChanged(nameof(CanSubmit));
            SubmitCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsBusy
    {
        get => isBusy;
        set
        {
            SetProperty(ref isBusy, value);
            RaisePropertyChanged(nameof(CanSubmit));
            SubmitCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// ShowForm is the inverse of this value and has no setter of its own.
    /// </summary>
    public bool Submitted
    {
        get => submitted;
        set
        {
            SetProperty(ref submitted, value);
            RaisePropertyChanged(nameof(ShowForm));
        }
    }

    public bool ShowForm => !Submitted;

    public string TicketId
    {
        get => ticketId;
        set
        {
            SetProperty(ref ticketId, value);
            // Lets the copy command become enabled as soon as the ticket id comes back.
            CopyTicketIdCommand.RaiseCanExecuteChanged();
        }
    }

    public string StatusMessage
    {
        get => statusMessage;
        set => SetProperty(ref statusMessage, value);
    }

    public string FallbackPath
    {
        get => fallbackPath;
        set => SetProperty(ref fallbackPath, value);
    }

    public string AttachmentValidationMessage
    {
        get => attachmentValidationMessage;
        set => SetProperty(ref attachmentValidationMessage, value);
    }

    public int UploadPercent
    {
        get => uploadPercent;
        set => SetProperty(ref uploadPercent, value);
    }

    public bool IsUploadIndeterminate
    {
        get => isUploadIndeterminate;
        set => SetProperty(ref isUploadIndeterminate, value);
    }

    public bool EmailInvalid => !IsEmailValid(Email);

    /// <summary>
    /// Adds the estimates of the checked parts only. Example: logs estimated at 2048 bytes with the
    /// catalog unchecked gives 2048, formatted as "2.0 KB". A total of zero or less shows the
    /// "none" string.
    /// </summary>
    public string EstimatedSizeText
    {
        get
        {
            long estimate = 0;
            if (IncludeLogs) estimate += diagnosticPackageService.EstimateLogsSizeBytes();
            if (IncludeCatalog) estimate += diagnosticPackageService.EstimateCatalogSizeBytes();
            return estimate <= 0
                ? Resources.Strings.ReportAProblem_EstimatedSizeNone
                : string.Format(CultureInfo.CurrentCulture,
                    Resources.Strings.ReportAProblem_EstimatedSizeFormat,
                    FormatBytes(estimate));
        }
    }

    // Checked per-box so the user sees which side crossed its cap. Either side over its cap blocks submit.
    public bool LogsOverCap => IncludeLogs && diagnosticPackageService.EstimateLogsSizeBytes() > 157286400L;

    /// <summary>
    /// The cap is 1048576000 bytes (1000 × 1048576) and applies only while the box is checked, so
    /// unchecking the catalog clears the block. UploadPackageAsync checks the same cap again
    /// against the real archive size.
    /// </summary>
    public bool CatalogOverCap => IncludeCatalog && diagnosticPackageService.EstimateCatalogSizeBytes() > 1048576000L;

    public bool SizeOverCap => LogsOverCap || CatalogOverCap;

    /// <summary>
    /// Submit needs all four: not busy, a non-blank description, a valid email, and no checked
    /// archive estimated over its cap.
    /// </summary>
    public bool CanSubmit =>
        !IsBusy
        && !string.IsNullOrWhiteSpace(Description)
        && IsEmailValid(Email)
        && !SizeOverCap;

    /// <summary>
    /// Clears any earlier message first, so only problems from this pick are shown. The limit is
    /// checked before the picker opens and again before each chosen path.
    /// </summary>
    private void AddFiles()
    {
        AttachmentValidationMessage = null;

        if (UserFiles.Count >= 3)
        {
            AttachmentValidationMessage = Resources.Strings.ReportAProblem_TooManyFiles;
            return;
        }

        var options = new FilePickerDialogOptions
        {
            Title = Resources.Strings.ReportAProblem_AddFiles,
            Multiselect = true
        };

        options.FileTypeFilters.Add(new FileTypeFilter
        {
            DisplayName = "Images and documents",
            ExtensionList = "*.png;*.jpg;*.jpeg;*.pdf;*.mp4;*.docx"
        });

        var dialogResult = dialogService.FilePickerDialog(options);

        if (dialogResult.DialogResult != DialogResult.OK)
            return;

        // Uses the multi-select list when it has entries, else the single path, else nothing.
        var paths = dialogResult.SelectedPaths is { Count: > 0 }
            ? dialogResult.SelectedPaths
            : string.IsNullOrEmpty(dialogResult.SelectedPath)
                ? Array.Empty<string>()
                : new[] { dialogResult.SelectedPath };

        // Example: with one file already listed and four valid files picked, two are added and the
        // third trips the limit message. Rejected files do not use a slot.
        foreach (var path in paths)
        {
            if (UserFiles.Count >= 3)
            {
                AttachmentValidationMessage = Resources.Strings.ReportAProblem_TooManyFiles;
                break;
            }

            TryAddUserFile(path);
        }
    }

    /// <summary>
    /// Missing, blank and already-listed paths are skipped without a message. A bad type or a size
    /// over 10485760 bytes (10 × 1048576) sets a message naming the file, and a later rejection
    /// overwrites an earlier one.
    /// </summary>
    private void TryAddUserFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return;

        // The comparison ignores case, so the same path typed in different case is not added
        // twice.
        if (UserFiles.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)))
            return;

        var fileName = Path.GetFileName(path);
        // The mapped diagnostic type and content type are stored with the file and passed
        // unchanged to the upload call.
        if (!SupportUserAttachment.TryMapExtension(path, out var diagnosticType, out var contentType))
        {
            AttachmentValidationMessage = string.Format(
                CultureInfo.CurrentCulture,
                Resources.Strings.ReportAProblem_FileBadType,
                fileName);
            return;
        }

        var info = new FileInfo(path);
        if (info.Length > 10485760L)
        {
            AttachmentValidationMessage = string.Format(
                CultureInfo.CurrentCulture,
                Resources.Strings.ReportAProblem_FileTooLarge,
                fileName);
            return;
        }

        UserFiles.Add(new PendingSupportUserFile
        {
            Path = path,
            DisplayName = fileName,
            Size = info.Length,
            SizeText = FormatBytes(info.Length),
            DiagnosticType = diagnosticType,
            ContentType = contentType
        });
    }

    /// <summary>
    /// Clearing the message lets a too-many-files warning disappear once a slot is freed.
    /// </summary>
    private void RemoveFile(PendingSupportUserFile file)
    {
        if (file == null)
            return;

        UserFiles.Remove(file);
        AttachmentValidationMessage = null;
    }

    private async Task SubmitAsync()
    {
        // Re-checks CanSubmit so a call while busy or with invalid input returns before changing
        // any state.
        if (!CanSubmit) return;

        IsBusy = true;
        StatusMessage = Resources.Strings.ReportAProblem_Submitting;
        FallbackPath = null;
        // Also puts the bar into indeterminate mode until bytes start moving.
        ResetProgress();
        PersistLastUsedEmail();

        try
        {
            var ticketResponse = await supportTicketApi.CreateTicketAsync(new CreateSupportTicketRequest
            {
                Subject = DefaultSubject,
                Description = Description.Trim(),
                CustomerEmail = Email.Trim(),
                ApplicationVersion = platformServices.GetApplicationVersion()?.ToString(),
                WindowsVersion = platformServices.GetOSFriendlyName(),
                LicenseId = licenseManagerService.LicenseId,
                SubscriptionId = licenseManagerService.GetSubscriptionId(),
                IncludeLogs = IncludeLogs,
                IncludeCatalog = IncludeCatalog
            });

            // A null response or an empty id is thrown as an error. TicketId is then still empty,
            // so the catch block takes the local-archive path.
            TicketId = ticketResponse?.TicketId;
            if (string.IsNullOrEmpty(TicketId))
                throw new InvalidOperationException("Ticket id was not returned.");

            var failedNames = new List<string>();
            // Copies the list so later changes to UserFiles cannot disturb the upload loop.
            var pending = UserFiles.ToList();
            var tracker = CreateUploadTracker(pending, IncludeLogs, IncludeCatalog);

            await UploadItemsAsync(pending, failedNames, IncludeLogs, IncludeCatalog, tracker);

            // Offers exactly one retry. Files are matched by display name and archives by their
            // fixed names. The list is cleared first, so afterwards it holds only items that
            // failed twice.
            if (failedNames.Count > 0)
            {
                var retry = dialogService.ConfirmDialogYesNo(
                    Resources.Strings.ReportAProblem_RetryFailed,
                    Resources.Strings.ReportAProblem_Title);
                if (retry == DialogResult.Yes)
                {
                    var retryItems = pending.Where(f => failedNames.Contains(f.DisplayName)).ToList();
                    var retryLogs = failedNames.Contains("nordetia-logs.zip");
                    var retryCatalog = failedNames.Contains("nordetia-catalog.zip");
                    failedNames.Clear();
                    tracker = CreateUploadTracker(retryItems, retryLogs, retryCatalog);
                    await UploadItemsAsync(retryItems, failedNames, retryLogs, retryCatalog, tracker);
                }
            }

            // Items that failed are removed from the tracker total, but the bar is still forced to
            // 100 so it never stops short after uploads end.
            tracker.ForceFull();

            // Finalizing runs even when some uploads failed; the message then lists what is
            // missing.
            var emailsSent = await TryFinalizeAsync();
            Submitted = true;
            StatusMessage = BuildSuccessMessage(emailsSent, failedNames);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Report a Problem submit failed");

            // An exception after the ticket id was obtained still finalizes the ticket and shows
            // the success screen, naming the unsent part generically.
            if (!string.IsNullOrEmpty(TicketId))
            {
                var emailsSent = await TryFinalizeAsync();
                Submitted = true;
                StatusMessage = BuildSuccessMessage(emailsSent, new List<string> { "remaining attachments" });
                return;
            }

            // No ticket exists, so the diagnostics are saved locally. The dialog gives the path
            // and the explorer opens on it; if even that fails, a plain failure dialog is shown.
            FallbackPath = await WriteFallbackArchiveAsync();
            if (!string.IsNullOrEmpty(FallbackPath))
            {
                dialogService.ErrorDialog(
                    string.Format(CultureInfo.CurrentCulture, Resources.Strings.ReportAProblem_Fallback, FallbackPath),
                    Resources.Strings.ReportAProblem_Title);
                platformServices.LaunchFileExplorerWithFile(FallbackPath);
            }
            else
            {
                dialogService.ErrorDialog(
                    Resources.Strings.ReportAProblem_Failed,
                    Resources.Strings.ReportAProblem_Title);
            }
        }
        finally
        {
            IsBusy = false;
            // Keeps the final message only on success, so a failed attempt does not leave the
            // submitting text on screen.
            StatusMessage = Submitted ? StatusMessage : null;
        }
    }

    /// <summary>
    /// Uploads user files first, then logs, then catalog. Each failure is recorded by name instead
    /// of thrown, so later items still run. The archive plan sizes use the same floored estimates
    /// as CreateUploadTracker, so the tracker total matches what is begun here.
    /// </summary>
    private async Task UploadItemsAsync(
        IList<PendingSupportUserFile> items,
        IList<string> failedNames,
        bool uploadLogs,
        bool uploadCatalog,
        UploadProgressTracker tracker)
    {
        foreach (var item in items)
        {
            // Sets the item size that Report clamps against; it must come before any progress
            // callback.
            tracker.BeginItem(item.Size);
            try
            {
                await supportTicketApi.UploadSupportAttachmentAsync(
                    TicketId,
                    item.Path,
                    item.DiagnosticType,
                    item.ContentType,
                    new System.Progress<SupportUploadProgress>(p => OnUploadProgress(tracker, p)));
                tracker.EndItem(true);
            }
            catch (Exception itemEx)
            {
                tracker.EndItem(false);
                Logger.Error(itemEx, "Support user attachment upload failed {0}", item.DisplayName);
                // Names are kept once each, so the retry match and the failure text have no
                // repeats.
                if (!failedNames.Contains(item.DisplayName))
                    failedNames.Add(item.DisplayName);
            }
        }

        if (uploadLogs)
        {
            // The logs archive builder returns a plain bool, so it is wrapped to fit the async
            // delegate. The cap is 157286400 bytes (150 × 1048576).
            await UploadPackageAsync(
                SupportUserAttachment.DiagnosticTypeZip,
                "nordetia-logs.zip",
                dest => Task.FromResult(supportRequestService.CreateSupportAttachmentArchive(dest)),
                157286400L,
                failedNames,
                tracker,
                Math.Max(diagnosticPackageService.EstimateLogsSizeBytes(), UploadProgressTracker.MinArchivePlanBytes));
        }

        if (uploadCatalog)
        {
            await UploadPackageAsync(
                SupportUserAttachment.DiagnosticTypeZip,
                "nordetia-catalog.zip",
                dest => diagnosticPackageService.CreateCatalogSnapshotArchive(dest),
                1048576000L,
                failedNames,
                tracker,
                Math.Max(diagnosticPackageService.EstimateCatalogSizeBytes(), UploadProgressTracker.MinArchivePlanBytes));
        }
    }

    private void ResetProgress()
    {
        UploadPercent = 0;
        IsUploadIndeterminate = true;
    }

    /// <summary>
    /// The planned total is the sum of file sizes plus each chosen archive estimate, floored at
    /// MinArchivePlanBytes. Example: files of 1000 and 3000 bytes and a logs estimate of 100000
    /// give 4000 + 262144 = 266144. The callback rounds and clamps to 0–100 and writes only on
    /// change, so 49.6 becomes 50 and repeats raise no event.
    /// </summary>
    private UploadProgressTracker CreateUploadTracker(
        IList<PendingSupportUserFile> items,
        bool includeLogs,
        bool includeCatalog)
    {
        long plannedTotal = items.Sum(f => f.Size);
        if (includeLogs)
            plannedTotal += Math.Max(diagnosticPackageService.EstimateLogsSizeBytes(), UploadProgressTracker.MinArchivePlanBytes);
        if (includeCatalog)
            plannedTotal += Math.Max(diagnosticPackageService.EstimateCatalogSizeBytes(), UploadProgressTracker.MinArchivePlanBytes);

        return new UploadProgressTracker(plannedTotal, percent =>
        {
            var rounded = Math.Max(0, Math.Min(100, (int)Math.Round(percent)));
            if (UploadPercent != rounded)
                UploadPercent = rounded;
        });
    }

    private void OnUploadProgress(UploadProgressTracker tracker, SupportUploadProgress progress)
    {
        // The first real byte report switches the bar from spinning to a percentage.
        if (IsUploadIndeterminate)
            IsUploadIndeterminate = false;

        // BytesSent is passed on as the running count for the current item; the tracker clamps it
        // to that item's size.
        tracker.Report(progress.BytesSent);
    }

    /// <summary>
    /// Returns true when emails were sent or the ticket was already finalized. A null result or any
    /// exception gives false after logging, so the catch block of SubmitAsync can call it without a
    /// nested handler.
    /// </summary>
    private async Task<bool> TryFinalizeAsync()
    {
        StatusMessage = Resources.Strings.ReportAProblem_Finishing;
        try
        {
            var result = await supportTicketApi.FinalizeTicketAsync(TicketId);
            return result != null && (result.EmailsSent || result.AlreadyFinalized);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Support ticket finalize failed ticket={0}", TicketId);
            return false;
        }
    }

    /// <summary>
    /// Builds up to three lines: the ticket-id line, then either the email-sent line or the
    /// finalize-failed line, then any failed names joined by ", ". Example: two failures named
    /// "a.png" and "b.pdf" produce "a.png, b.pdf".
    /// </summary>
    private string BuildSuccessMessage(bool emailsSent, IList<string> failedNames)
    {
        var message = string.Format(
            CultureInfo.CurrentCulture,
            Resources.Strings.ReportAProblem_SuccessSla,
            TicketId);

        message += Environment.NewLine + (emailsSent
            ? string.Format(CultureInfo.CurrentCulture, Resources.Strings.ReportAProblem_EmailSent, Email.Trim())
            : Resources.Strings.ReportAProblem_FinalizeFailed);

        if (failedNames != null && failedNames.Count > 0)
        {
            message += Environment.NewLine + string.Format(
                CultureInfo.CurrentCulture,
                Resources.Strings.ReportAProblem_PartialFailure,
                string.Join(", ", failedNames));
        }

        return message;
    }

    /// <summary>
    /// The archive goes to a temp path made unique by a GUID, so repeated or retried submits do not
    /// collide. The planned size is replaced by the real size before the cap check; if the cap or
    /// upload then fails, EndItem(false) removes that size from the total. The temp file is deleted
    /// in every case, and a failed delete is only logged.
    /// </summary>
    private async Task UploadPackageAsync(
        string diagnosticType,
        string fileName,
        Func<string, Task<bool>> createArchive,
        long maxBytes,
        IList<string> failedNames,
        UploadProgressTracker tracker,
        long plannedBytes)
    {
        var path = Path.Combine(Path.GetTempPath(), "nordetia-support-" + Guid.NewGuid().ToString("N") + "-" + fileName);
        tracker.BeginItem(plannedBytes);
        try
        {
            // A false result and a missing file both count as a failed build.
            if (!await createArchive(path) || !File.Exists(path))
                throw new InvalidOperationException("Failed to create diagnostic archive.");

            var size = new FileInfo(path).Length;
            tracker.AdjustActiveItemTotal(size);
            // Comes after the tracker update, so the bar already reflects the real size when the
            // archive is rejected.
            if (size > maxBytes)
                throw new InvalidOperationException("Diagnostic archive exceeds the size limit.");

            await supportTicketApi.UploadSupportAttachmentAsync(
                TicketId,
                path,
                diagnosticType,
                "application/zip",
                new System.Progress<SupportUploadProgress>(p => OnUploadProgress(tracker, p)));
            tracker.EndItem(true);
        }
        catch (Exception ex)
        {
            tracker.EndItem(false);
            Logger.Error(ex, "Support package upload failed {0}", fileName);
            if (!failedNames.Contains(fileName)) failedNames.Add(fileName);
        }
        finally
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception cleanupEx)
            {
                Logger.Warn(cleanupEx, "Failed to delete temp support archive");
            }
        }
    }

    /// <summary>
    /// Writes the catalog snapshot only when the catalog is checked and logs are not. Every other
    /// combination, including neither box checked, writes the logs archive. Returns the path only
    /// if the builder reported success and the file exists, else null.
    /// </summary>
    private async Task<string> WriteFallbackArchiveAsync()
    {
        var dest = Path.Combine(platformServices.LocalDataFolder,
            IncludeCatalog && !IncludeLogs ? "nordetiaCatalogSnapshot.zip" : "nordetiaLogs.zip");
        bool ok = IncludeCatalog && !IncludeLogs
            ? await diagnosticPackageService.CreateCatalogSnapshotArchive(dest)
            : supportRequestService.CreateSupportAttachmentArchive(dest);

        return ok && File.Exists(dest) ? dest : null;
    }

    private void CopyTicketId()
    {
        if (!string.IsNullOrEmpty(TicketId))
            System.Windows.Clipboard.SetText(TicketId);
    }

    /// <summary>
    /// Trims before validating, so surrounding whitespace does not reject an address; null or blank
    /// is rejected before the utility is called.
    /// </summary>
    private static bool IsEmailValid(string value)
    {
        return !string.IsNullOrWhiteSpace(value) && MailUtility.IsValidEmailAddress(value.Trim());
    }

    /// <summary>
    /// Uses 1024-based units with one decimal in the current culture. Example: 500 gives "500 B",
    /// 1536 gives "1.5 KB", 5242880 gives "5.0 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
            return bytes + " B";
        if (bytes < 1024 * 1024)
            return (bytes / 1024.0).ToString("0.0", CultureInfo.CurrentCulture) + " KB";
        return (bytes / 1048576.0).ToString("0.0", CultureInfo.CurrentCulture) + " MB";
    }
}
