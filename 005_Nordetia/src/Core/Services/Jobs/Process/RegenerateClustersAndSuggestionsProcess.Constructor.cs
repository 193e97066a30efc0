namespace Nordetia.Core.Services.Jobs.Process
{
	using Nordetia.Core.Services.Api;
	using Nordetia.Core.Services.DataStore;
	using Nordetia.Core.Services.Entities;
	using Nordetia.Core.Services.FileProcessing;
	using Nordetia.Core.Services.Platform;
	using Zejji.Entity;

	/// <summary>
	/// The constructor and the names of the recognition data provider's snapshot files, which
	/// Execute keeps when it clears the data files; written from their uses in Execute.
	/// </summary>
	public partial class RegenerateClustersAndSuggestionsProcess
	{
		private readonly string _dataProviderStorableFile = "data_provider.storable";
		private readonly string _identificationFile = "identification.dat";
		private readonly string _currentImagesFile = "current_images.dat";
		private readonly string _currentIndividualsFile = "current_individuals.dat";
		private readonly string _previousImagesFile = "previous_images.dat";
		private readonly string _previousIndividualsFile = "previous_individuals.dat";
		private readonly string _metaFilesCsv = "meta_files.csv";

		public RegenerateClustersAndSuggestionsProcess(ITaskReportingService taskReportingService, IDbContextScopeFactory dbContextScopeFactory,
			IPlatformServices platformServices, IApplicationManagerService applicationManagerService, ISettingsService settingsService,
			IFaceLocateSdkManager faceLocateSdkManager, IFaceService faceService, IPeopleService peopleService,
			IFaceRecognitionService faceRecognitionService, IFaceRecognitionApi faceRecognitionApi,
			INordetiaDataProviderService nordetiaDataProviderService, IArApiConfigService arApiConfigService,
			IEntityChangeTracker entityChangeTracker, ISuggestionService suggestionService)
			: base(nameof(RegenerateClustersAndSuggestionsProcess))
		{
			_taskReportingService = taskReportingService;
			_dbContextScopeFactory = dbContextScopeFactory;
			_platformServices = platformServices;
			_applicationManagerService = applicationManagerService;
			_settingsService = settingsService;
			_faceLocateSdkManager = faceLocateSdkManager;
			_faceService = faceService;
			_peopleService = peopleService;
			_faceRecognitionService = faceRecognitionService;
			_faceRecognitionApi = faceRecognitionApi;
			_nordetiaDataProviderService = nordetiaDataProviderService;
			_arApiConfigService = arApiConfigService;
			_entityChangeTracker = entityChangeTracker;
			_suggestionService = suggestionService;
		}
	}
}
