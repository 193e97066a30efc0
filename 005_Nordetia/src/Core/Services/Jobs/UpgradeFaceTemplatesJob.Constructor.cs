using MvvmCross;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.DataStore;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Entities.Interfaces;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Platform;
using Zejji.Entity;

namespace Nordetia.Core.Services.Jobs
{
    /// <summary>
    /// The constructor the job scheduler calls with the scheduled job's id; the services the job
    /// uses come from the IoC container, as in the other persistent jobs.
    /// </summary>
    public partial class UpgradeFaceTemplatesJob
    {
        private const string TypeName = nameof(UpgradeFaceTemplatesJob);

        public UpgradeFaceTemplatesJob(long scheduledJobId) : base(scheduledJobId, nameof(UpgradeFaceTemplatesJob))
        {
            _dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
            _upgradeSettingsService = Mvx.IoCProvider.Resolve<IUpgradeSettingsService>();
            _platformServices = Mvx.IoCProvider.Resolve<IPlatformServices>();
            _applicationManagerService = Mvx.IoCProvider.Resolve<IApplicationManagerService>();
            _settingsService = Mvx.IoCProvider.Resolve<ISettingsService>();
            _faceLocateSdkManager = Mvx.IoCProvider.Resolve<IFaceLocateSdkManager>();
            _userNotificationService = Mvx.IoCProvider.Resolve<IUserNotificationService>();
            _libraryService = Mvx.IoCProvider.Resolve<ILibraryService>();
            _faceService = Mvx.IoCProvider.Resolve<IFaceService>();
            _peopleService = Mvx.IoCProvider.Resolve<IPeopleService>();
            _faceTemplateService = Mvx.IoCProvider.Resolve<IFaceTemplateService>();
            _faceRecognitionService = Mvx.IoCProvider.Resolve<IFaceRecognitionService>();
            _nordetiaDataProviderService = Mvx.IoCProvider.Resolve<INordetiaDataProviderService>();
            _arApiConfigService = Mvx.IoCProvider.Resolve<IArApiConfigService>();
            _entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
            _suggestionService = Mvx.IoCProvider.Resolve<ISuggestionService>();
            _scheduledJobService = Mvx.IoCProvider.Resolve<IScheduledJobService>();
            _dialogService = Mvx.IoCProvider.Resolve<IDialogService>();
        }
    }
}
