/*
 * Rebuilds face clusters and suggestions from scratch as a maintenance task. Execute stops the sdk
 * processes and deletes data files outside a fixed keep-list. It then restarts the sdk,
 * regenerates its configuration and starts the required services. Next it purges all suggestions
 * and every NotIdentified person, publishes those changes and resets the data provider. It then
 * resubmits unassigned or unidentified faces in pages of 50, resubmits identified people's
 * suggestion-candidate faces under their names, and waits until the recognition change processor
 * reports Idle or Error. The _stateArgs field is the state shared between the OnStateChanged
 * handler and the polling loop in Execute.
 */
namespace Nordetia.Core.Services.Jobs.Process
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using Zejji.Entity;
	using Microsoft.EntityFrameworkCore;
	using Nordetia.Core.Services.Api;
	using Nordetia.Core.Services.DataStore;
	using Nordetia.Core.Services.Entities;
	using Nordetia.Core.Services.FileProcessing;
	using Nordetia.Core.Services.Platform;
	using Nordetia.Repository.Models;
	using static Nordetia.Core.Resources.Strings;

	public partial class RegenerateClustersAndSuggestionsProcess : ServiceBase
	{
		private readonly ITaskReportingService _taskReportingService;
		private readonly IDbContextScopeFactory _dbContextScopeFactory;
		private readonly IPlatformServices _platformServices;
		private readonly IApplicationManagerService _applicationManagerService;
		private readonly ISettingsService _settingsService;
		private readonly IFaceLocateSdkManager _faceLocateSdkManager;

		private IFaceService _faceService;
		private IPeopleService _peopleService;
		private IFaceRecognitionService _faceRecognitionService;
		private IFaceRecognitionApi _faceRecognitionApi;
		private INordetiaDataProviderService _nordetiaDataProviderService;
		private IArApiConfigService _arApiConfigService;
		private IEntityChangeTracker _entityChangeTracker;
		private ISuggestionService _suggestionService;

		/// <summary>
		/// Last state reported through ChangeProcessorStateChanged, written by OnStateChanged and
		/// polled by TaskMonitor; while it is null TaskMonitor keeps waiting.
		/// </summary>
		private FaceRecognitionChangeProcessorStateArgs _stateArgs;

		public async Task Execute(int taskId, CancellationToken token)
		{
			// These are the data provider snapshot files that get regenerated, and the two
			// databases. Any other file in the data files list is deleted before the sdk is restarted.
			var existingFileNames = new List<string>
				{
					_dataProviderStorableFile,
					_identificationFile,
					_currentImagesFile,
					_currentIndividualsFile,
					_previousImagesFile,
					_previousIndividualsFile,
					_metaFilesCsv,
					Nordetia.Repository.DbContextFactory.NORDETIA_DB_NAME,
					Nordetia.Repository.DbContextFactory.NORDETIA_THUMBS_DB_NAME
				};

			// Matching is on the bare file name using List.Contains with default string equality,
			// so it is ordinal and case-sensitive; the deletion is logged only when
			// IOUtilities.DeleteFile returns true.
			void DeleteRedundantDataProviderFiles(string filePath)
			{
				var fileName = Path.GetFileName(filePath);
				if (existingFileNames.Contains(fileName) == false)
				{
					if (IOUtilities.DeleteFile(filePath))
					{
						Logger.Debug($@"Data provider snapshot file [{fileName}] deleted because it will not be updated");
					}
				}
				else
				{
					Logger.Debug($@"Data provider snapshot file [{fileName}] exists, it will be updated");
				}
			}

			//Clean shutdown of any existing sdk processes
			await Task.Run(() => 
			{
				Logger.Trace($@"Stopping sdk processes");
				// StopSdkProcesses is synchronous, so it runs on a pool thread and is awaited; the
				// processes are therefore stopped before the data files are listed and deleted.
				_applicationManagerService.StopSdkProcesses();
			});

			// Remove any files that will be affected by the sdk being offline
			_platformServices.GetDataFilesList().ForEach(DeleteRedundantDataProviderFiles);

			Logger.Trace($@"Starting sdk processes");
			// Each restart step is awaited before the next: start processes, start monitoring,
			// generate config, then start required services.
			await _applicationManagerService.StartupSdkProcesses();
			await _applicationManagerService.StartMonitoringSdkProcesses();

			Logger.Trace($@"Generating data provider config");
			await _arApiConfigService.GenerateConfiguration();

			await _applicationManagerService.StartupRequiredServices();

			// RemoveSuggestions and RemoveRedundantPeople both record their deletions in
			// _entityChangeTracker, and PublishChangesToDataProvider then publishes them after
			// both have finished.
			_taskReportingService.ReportOngoingEvent(taskId, Task_Report_PurgingSuggestionsClusters, Task_Category_Maintenance);
			await RemoveSuggestions();

			await RemoveRedundantPeople();

			await _entityChangeTracker.PublishChangesToDataProvider();

			// The provider is reset and initialized only after the purge is published, so it
			// reloads the post-purge data.
			_nordetiaDataProviderService.Reset();
			await _nordetiaDataProviderService.Initialize();

			_taskReportingService.ReportOngoingEvent(taskId, Task_Report_RebuildingClusters, Task_Category_Maintenance);

			// The token is checked only here; once the rebuild starts it is not consulted again.
			if (!token.IsCancellationRequested)
			{
				const int pageSize = 50;
				// Every face id handed to the recognition service, watched below for id changes.
				var submittedFaceIds = new List<string>();

				// Polls _stateArgs once a second and returns only when the last reported state is
				// Idle or Error; while the state is null or Working the loop continues.
				async Task TaskMonitor()
				{
					while (true)
					{
						if (_stateArgs != null)
						{
							switch (_stateArgs.State)
							{
								case FaceRecognitionChangeProcessorState.Idle:
								case FaceRecognitionChangeProcessorState.Error:
									return;
								case FaceRecognitionChangeProcessorState.Working:
									break;
							}
						}

						await Task.Delay(1000);
					}
				}

				Logger.Debug($@"Starting to regenerate suggestions");

				var settings = _settingsService.GetSettings();
				// The same quality threshold filters both the unidentified faces and the
				// identified people's faces below.
				var minimumSubmitFaceQuality = settings.MinimumSubmitFaceQualityScore;

				using (_dbContextScopeFactory.CreateReadOnly())
				{
					// Deferred query of distinct ExternalIds for faces with no person or a
					// NotIdentified person, quality at or above the threshold, a non-null
					// ExternalId and not deleted; Count and every page each run it against the
					// database.
					var faces = _faceService
						.GetQueryable()
						.Include(x => x.Person)
						.Where(x =>
							((x.PersonId == null) || (x.Person.IdentificationStatus == PersonIdentificationStatus.NotIdentified)) &&
							x.Quality >= minimumSubmitFaceQuality &&
							x.ExternalId != null &&
							x.Deleted == false)
						.Select(x => x.ExternalId)
						.Distinct();

					var page = 0;
					var count = faces.Count();
					Logger.Debug($"Found [{count}] recognizable faces, will submit them in pages of [{pageSize}]");

					//Calculate total number of pages
					var totalPages = 0;
					if (count > 0)
					{
						// Used only for progress reporting; for example 120 faces give 120 / 50 +
						// 1 = 3, and the loop reads pages of 50, 50 and 20, then breaks on the
						// fourth, empty fetch.
						totalPages = (count / pageSize) + 1;
					}

					while (true)
					{
						//Report event
						_taskReportingService.ReportOngoingEvent(taskId, Task_Report_RebuildingClusters, totalPages, page + 1, Task_Category_Maintenance);

						if (Logger.IsTraceEnabled)
						{
							Logger.Trace($"Retrieving page [{page}] with up to [{page * pageSize}] faces");
						}

						// Pagination runs over the Distinct query ordered by ExternalId, so pages
						// keep a stable order. The loop ends only when
						// a page comes back empty, not when totalPages is reached.
						var pagedFaces = await faces.OrderBy(x => x).Skip(page * pageSize).Take(pageSize).ToArrayAsync();
						// The page index advances before the empty check, so the next iteration
						// skips past the rows just read.
						page++;

						if (pagedFaces.Any())
						{
							Logger.Debug($"Retrieved page [{pagedFaces.Length}] of faces");

							await _faceRecognitionService.AddFaces(pagedFaces);
							// Collected for MonitorForFaceIdChanges; ids can repeat across the two
							// submission phases and are de-duplicated there with Distinct.
							submittedFaceIds.AddRange(pagedFaces);
							//Give them a moment
							await Task.Delay(500);
						}
						else
						{
							break;
						}
					}
				}

				Logger.Debug("Retrieving identified people");
				IList<Person> people;
				using (_dbContextScopeFactory.CreateReadOnly())
				{
					// People are loaded in one read-only scope, and each person's faces are then
					// read in a fresh read-only scope per iteration.
					people = await _peopleService
						.GetQueryable()
						.Where(x => x.IdentificationStatus == PersonIdentificationStatus.Identified)
						.ToListAsync();
					Logger.Debug($@"Found [{people.Count}] identified people");
				}

				var submittedPersonCount = 0;
				foreach (var person in people)
				{
					List<Face> faces;
					using (_dbContextScopeFactory.CreateReadOnly())
					{
						// Only faces flagged SuggestionCandidate are taken for identified people,
						// ordered by image year with the latest first.
						faces = await _faceService
							.GetQueryable()
							.Include(x => x.NordetiaImage)
							.Where(x =>
								x.PersonId == person.Id &&
								x.ExternalId != null &&
								x.Quality >= minimumSubmitFaceQuality &&
								x.SuggestionCandidate == true &&
								x.Deleted == false)
							.OrderByDescending(x => x.NordetiaImage.ImageDate.Value.Year)
							.ToListAsync();
					}

					if (faces.Any())
					{
						Logger.Debug($@"Found [{faces.Count}] valid faces for person");
						Logger.Debug($@"Person Id [{person.Name}]  Suggestions Only True -  Submitting faces");

						// A failure for one person is logged and the loop moves on to the next;
						// SaveChangesAsync is then skipped for that person's scope.
						using (var dbContextScope = _dbContextScopeFactory.Create())
						{
							try
							{
								// submittedPersonCount is pre-incremented, so the progress counts only
								// people who had qualifying faces. It can therefore end below
								// people.Count.
								_taskReportingService.ReportOngoingEvent(taskId, string.Format(Task_Report_FacesToUpgradeTemplate, person.Name), people.Count, ++submittedPersonCount, Task_Category_Maintenance);

								var ids = faces.Select(x => x.ExternalId).Distinct().ToArray();

								await _faceRecognitionService.AddFaces(ids);
								submittedFaceIds.AddRange(ids);

								// Faces of an unnamed identified person are still added, but no
								// subject is set for them.
								if (!string.IsNullOrEmpty(person.Name))
								{
									await _faceRecognitionService.SetSubject(ids, person.Name);
								}

								await dbContextScope.SaveChangesAsync();
							}
							catch (Exception e)
							{
								Logger.Error(e, $@"Error submitting faces for person {person.Name}");
							}
						}
					}
				}

				_taskReportingService.ReportTextEvent(taskId, Task_Report_ProcessingChanges, Task_Category_Regenerate);
				//Monitor the process in case it crashes.
				_faceRecognitionService.ChangeProcessorStateChanged += OnStateChanged;
				try
				{
					_faceRecognitionService.MonitorForFaceIdChanges(submittedFaceIds.Distinct().ToArray());
					await Task.Delay(500);
					await Task.Run(TaskMonitor);
				}
				finally
				{
					_faceRecognitionService.ChangeProcessorStateChanged -= OnStateChanged;
				}
			}
			else
			{
				Logger.Info($@"Received cancellation notice");
			}
		}

		/// <summary>
		/// Only stores the latest arguments; TaskMonitor reads them on its next one-second poll.
		/// </summary>
		private void OnStateChanged(object o, FaceRecognitionChangeProcessorStateArgs stateArgs)
		{
			_stateArgs = stateArgs;
		}

		private async Task RemoveSuggestions()
		{
			// Each suggestion is removed through the service and also recorded in the change
			// tracker, so the deletion reaches the data provider when changes are published.
			void RemoveSuggestion(Suggestion suggestion)
			{
				_suggestionService.DeleteAsync(suggestion);
				_entityChangeTracker.DeleteSuggestion(suggestion);
			}

			using (var dbContextScope = _dbContextScopeFactory.Create())
			{
				var suggestions = _suggestionService
					.GetQueryable();

				// Enumerates the whole suggestions query, so every suggestion is removed, and the
				// deletions are committed by the single SaveChangesAsync after it.
				await suggestions.ForEachAsync(RemoveSuggestion);

				await dbContextScope.SaveChangesAsync();
			}
		}

		/// <summary>
		/// Deletes every NotIdentified person while keeping their faces, recording each modified
		/// face, deleted person and orphaned person id in the change tracker; everything is
		/// committed by one SaveChangesAsync at the end.
		/// </summary>
		private async Task RemoveRedundantPeople()
		{
			using (var dbContextScope = _dbContextScopeFactory.Create())
			{
				var people = await _peopleService
					.GetQueryable()
					.Where(x => x.IdentificationStatus == PersonIdentificationStatus.NotIdentified)
					.ToListAsync();
				foreach (var person in people)
				{
					// Orphan faces of this person before deleting them
					var faces = await _faceService.GetFacesByPerson(person.Id);
					foreach (var face in faces)
					{
						// With PersonId cleared, these faces fall under the PersonId == null
						// branch of the resubmission query in Execute.
						face.PersonId = null;
						_faceService.Update(face);
						_entityChangeTracker.AddModifiedFace(face);
					}

					_peopleService.Delete(person);
					_entityChangeTracker.DeletePerson(person);
					_entityChangeTracker.AddOrphanedPersonId(person.Id);
				}

				await dbContextScope.SaveChangesAsync();
			}
		}

	}
}
