using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Nordetia.ViewModels.Resources;

namespace Nordetia.ViewModels.Stats
{
    /// <summary>
    /// Services, totals, per-check counts and loading state of the Stats workspace, written from
    /// the members the other pieces and StatsView use. The data-quality scan starts each time the
    /// workspace is shown.
    /// </summary>
    public partial class StatsViewModel : WorkspaceViewModel<object, StatsViewModelState>
    {
        /// <summary>
        /// Inline lists show at most this many lines or image ids; the exported report lists all.
        /// </summary>
        private const int UiDetailPreviewCount = 20;
        private const int UiReviewImagePreviewCount = 20;
        private const int MaxDuplicatePeopleReviewImages = 200;

        /// <summary>
        /// One step per ReportDataQualityCheck in LoadInternalStatistics (12) plus the finishing
        /// step.
        /// </summary>
        private const int DataQualityStepCount = 13;

        private readonly INordetiaImageService imageService;
        private readonly ILibraryService libraryService;
        private readonly IDialogService dialogService;
        private readonly IPlatformServices platformServices;

        private int loadingStep;
        private ITaskReportingService qualityScanReporter;
        private int qualityScanTaskId;

        public StatsViewModel(INordetiaImageService imageService,
                              ILibraryService libraryService,
                              IDialogService dialogService,
                              IPlatformServices platformServices)
        {
            Title = Strings.NavMenu_Stats;
            topNavViewModelType = typeof(CommonTopNavViewModel);

            this.imageService = imageService;
            this.libraryService = libraryService;
            this.dialogService = dialogService;
            this.platformServices = platformServices;

            DataQualityItems.CollectionChanged += (sender, args) => RaisePropertyChanged(nameof(TotalDataQualityIssues));
        }

        public MvxObservableCollection<DataQualityItem> DataQualityItems { get; } = new MvxObservableCollection<DataQualityItem>();
        public int TotalDataQualityIssues => DataQualityItems.Sum(item => item.Count);

        private int totalPhotos;
        public int TotalPhotos { get => totalPhotos; private set => SetProperty(ref totalPhotos, value); }

        private int totalPeople;
        public int TotalPeople { get => totalPeople; private set => SetProperty(ref totalPeople, value); }

        public int OrphanedFacesCount { get; private set; }
        public int MissingThumbnailFacesCount { get; private set; }
        public int ZeroFacePeopleCount { get; private set; }
        public int PendingProcessingCount { get; private set; }
        public int DateDiscrepancyCount { get; private set; }
        public int OverlappingRegionsCount { get; private set; }
        public int DuplicatePeopleCount { get; private set; }
        public List<string> DuplicatePeopleNames { get; } = new List<string>();
        public int UnmergedDuplicateImagesCount { get; private set; }
        public int MetadataWriteFailuresCount { get; private set; }
        public int MetadataSidecarFallbackCount { get; private set; }
        public int StaleRotatedHeicProxiesCount { get; private set; }
        public int ImplausibleMetadataTextCount { get; private set; }

        private bool isLoadingStats;
        /// <summary>
        /// True while a whole load runs; a second start made meanwhile returns at once.
        /// </summary>
        public bool IsLoadingStats { get => isLoadingStats; private set => SetProperty(ref isLoadingStats, value); }

        private bool isLoading;
        public bool IsLoading { get => isLoading; set => SetProperty(ref isLoading, value); }

        private bool isLoadingIndeterminate;
        public bool IsLoadingIndeterminate { get => isLoadingIndeterminate; set => SetProperty(ref isLoadingIndeterminate, value); }

        private int loadingProgress;
        public int LoadingProgress { get => loadingProgress; set => SetProperty(ref loadingProgress, value); }

        private int loadingProgressMax;
        public int LoadingProgressMax { get => loadingProgressMax; set => SetProperty(ref loadingProgressMax, value); }

        private string loadingStatus;
        public string LoadingStatus { get => loadingStatus; set => SetProperty(ref loadingStatus, value); }

        /// <summary>
        /// The scan runs off the UI thread; navigation does not wait for it.
        /// </summary>
        public override Task Initialize()
        {
            _ = Task.Run(LoadStatisticsAsync);
            return base.Initialize();
        }

        private async Task LoadStatisticsAsync()
        {
            if (IsLoadingStats)
                return;

            IsLoadingStats = true;
            try
            {
                using (DbContextScopeFactory.CreateReadOnly())
                {
                    TotalPhotos = await imageService.GetQueryable()
                        .CountAsync(t => t.Status == NordetiaImageStatus.Normal);
                }
                TotalPeople = NordetiaDataProvider.People.Values
                    .Count(p => p.IdentificationStatus == PersonIdentificationStatus.Identified);

                await LoadInternalStatistics(CancellationToken.None);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Loading statistics failed");
            }
            finally
            {
                IsLoadingStats = false;
            }
        }

        private Task ReportDataQualityCheck(string checkLabel, CancellationToken cancellationToken)
            => ReportLoadProgressAsync(checkLabel, cancellationToken);

        /// <summary>
        /// Advances the progress by one step, shows the status and passes it to the scan's task
        /// report.
        /// </summary>
        private async Task ReportLoadProgressAsync(string status, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var step = ++loadingStep;
            await InvokeOnMainThreadAsync(() =>
            {
                LoadingProgress = step;
                LoadingStatus = status;
            });
            qualityScanReporter?.ReportOngoingEvent(qualityScanTaskId, status, DataQualityStepCount, step,
                Strings.Stats_Task_Category_Quality_Scan);
            // Yield so the progress repaint can run between checks.
            await Task.Yield();
        }

        private static void RethrowIfCanceled(Exception ex)
        {
            if (ex is OperationCanceledException)
                ExceptionDispatchInfo.Throw(ex);
        }

        /// <summary>
        /// Names the user-facing text fields that hold binary data read as text.
        /// </summary>
        private static List<string> GetImplausibleMetadataFieldNames(string title, string description, string author,
            string copyright, string locationTitle, string addressCountry, string addressRegion, string addressCity,
            string addressLine)
        {
            var fields = new (string Name, string Value)[]
            {
                ("title", title), ("description", description), ("author", author), ("copyright", copyright),
                ("location", locationTitle), ("country", addressCountry), ("region", addressRegion),
                ("city", addressCity), ("address", addressLine)
            };
            return fields.Where(f => UserMetadataText.HasImplausibleBinaryText(f.Value)).Select(f => f.Name).ToList();
        }

        /// <summary>
        /// From the left-out piece StatsViewModel.OtherVersionLoadStats.cs. NordetiaImageStatus has no
        /// Error status, so every image flagged as failed is looked at; the captions section is
        /// Description here.
        /// </summary>
        private async Task<int> RepairFileMissingMetadataWriteFailuresAsync(CancellationToken cancellationToken)
        {
            using var scope = DbContextScopeFactory.Create();

            var failures = await imageService.GetQueryable()
                .Where(t => t.MetadataWriteFailed)
                .Select(t => new
                {
                    t.Id,
                    t.MetadataWriteFailureCategory,
                    t.MetadataWriteFailureMessage
                })
                .ToListAsync(cancellationToken);

            var repairedFileMissingFailures = failures
                .Where(t => NordetiaImageMetadataWriter.LooksLikeFileMissingWriteFailure(
                    t.MetadataWriteFailureCategory,
                    t.MetadataWriteFailureMessage))
                .Select(t => t.Id)
                .Distinct()
                .ToList();

            if (repairedFileMissingFailures.Count == 0)
                return 0;

            var repairedCount = 0;

            foreach (var imageId in repairedFileMissingFailures)
            {
                var image = await imageService.FindAsync(imageId);
                if (image is { MetadataWriteFailed: true })
                {
                    var failedSections = image.MetadataWriteFailedSections;
                    // A failure with no recorded sections still marks title, face regions and captions
                    // dirty, so all three are written again.
                    if (failedSections == MetadataSections.None)
                        failedSections = MetadataSections.Title | MetadataSections.FaceRegions | MetadataSections.Description;

                    image.MetadataWriteFailed = false;
                    image.MetadataWriteFailedOn = null;
                    image.MetadataWriteFailedSections = MetadataSections.None;
                    image.MetadataWriteFailureSourceLastWriteTimeUtc = null;
                    // The failure flag is cleared but the category and message are kept, so the
                    // history of the file-missing failure stays visible.
                    image.MetadataWriteFailureCategory = "FileMissing";
                    image.MetadataWriteFailureMessage = string.IsNullOrWhiteSpace(image.MetadataWriteFailureMessage)
                        ? "File not found"
                        : image.MetadataWriteFailureMessage;
                    image.DirtyMetadataSections = failedSections;
                    // Bumping the version, together with the dirty sections, lets the image be picked
                    // up for a new metadata write.
                    image.MetadataVersion++;
                    imageService.Update(image);
                    repairedCount++;
                }
            }

            if (repairedCount > 0)
            {
                // Nothing is saved when no image qualified, for example when every row had been
                // cleared between the query and FindAsync.
                await scope.SaveChangesAsync();
            }

            return repairedCount;
        }
    }
}
