/*
 * Clears the person link from non-deleted faces saved for later, guarded by an upgrade setting
 * that records when the work is done. ExecuteRecurringJob locks the application and checks the
 * setting through hasPersonIdSavedForLaterBeenSet. It then prevents sleep, loads the matching
 * faces, nulls their PersonId, reports changed faces and people to the change tracker, saves,
 * publishes and deletes the faces' external ids from the recognition service. Afterwards
 * markUpgradedOrAddUpgradeSettingRecord writes the setting as TRUE, and a successful completion
 * deletes the persisted scheduled job.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EntityFrameworkCore.DbContextScope;
using Microsoft.EntityFrameworkCore;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.DataStore;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Services.FileProcessing;
namespace Nordetia.Core.Services.Jobs
{
	public class UpdateSavedForLaterPersonIdJob: PersistentJob<long[]>, IJob
	{
		public override JobPriority Priority { get => JobPriority.VeryHigh; }
		public override async Task ExecuteRecurringJob(Repository.Models.ScheduledJob job, CancellationToken token)
		{
			logger.Debug("Entered");
			applicationManagerService.LockApplication("UpdateSavedForLaterPersonIdJob.ExecuteRecurringJob");
			// Gates the setting write in the finally; it stays false on cancellation or an
			// exception, so the setting is left unchanged.
			var updateCompleted = false;

			try
			{
				bool hasPersonIdBeenSet = await hasPersonIdSavedForLaterBeenSet();
				// Work is needed only when the setting is missing or equals FALSE; any other value
				// ends the run early, yet the finally still writes the setting as TRUE.
				if (! hasPersonIdBeenSet)
				{
					updateCompleted = true;
					return;
				}

				// Paired with RestoreSleep in the innermost finally, which runs on every exit
				// path.
				platformServices.PreventSleep();
				if (! token.IsCancellationRequested)
				{
					using (IDbContextScope dbContextScope = dbContextScopeFactory.Create())
					{
						// Loads every matching face up front so the loop edits tracked entities
						// inside this scope.
						var faces = await faceService.GetQueryable().
						Where(f => f.SavedForLater && f.PersonId.HasValue && !f.Deleted).
						ToArrayAsync();

						if (faces.Any())
						{
							logger.Debug($"[{faces.Length}] SavedForLater Faces that possess a PersonId were discovered; now conducting upgrade...");
							var externalIds = new System.Collections.Generic.List<string>();
							foreach (var face in faces)
							{
								face.SuggestionCandidate = false;
								if (face.PersonId != null)
								{
									var person = peopleService.Find(face.PersonId);
									if (person != null)
									{
										// A person who loses a face is reported as modified and as
										// a possibly orphaned id; a missing person skips this, but
										// the face link is still cleared.
										entityChangeTracker.AddModifiedPerson(person);
										entityChangeTracker.AddOrphanedPersonId(person.Id);
									}
									face.PersonId = null;
								}
								
								await faceService.UpdateAsync(face);
								entityChangeTracker.AddModifiedFace(face);
								// Only faces with an external id are queued for removal from the
								// recognition service.
								if (! String.IsNullOrEmpty(face.ExternalId))
									externalIds.Add(face.ExternalId);
							}
							
							logger.Debug($"A total of [{faces.Length}] SavedForLater Faces had their PersonId saved to null; now saving changes to the database...");

							// Saving first means a failed save throws before publishing or the
							// external delete, leaving the setting unset so the run is retried.
							await dbContextScope.SaveChangesAsync();
							await entityChangeTracker.PublishChangesToDataProvider();

							if (externalIds.Count > 0)
							{
								// Distinct drops duplicates, so ids [a, b, a] are sent as [a, b].
								await faceRecognitionService.DeleteFaces(externalIds.Distinct().ToArray());
							}
						}
					}
					updateCompleted = true;
				}
				else
					logger.Info($"Requested to cancel before doing any work; aborting...");
			}
			catch (Exception ex)
			{
				logger.Error(ex,$"An error occurred while running UpdateSavedForLaterPersonIdJob.ExecuteRecurringJob");
				// Rethrowing after logging lets the caller see the failure; the finally still
				// runs.
				throw;
			}
			finally
			{
				logger.Debug($"Preparing to mark this job as completed...");
				// The setting is set to TRUE only after an early return or a finished run, so a
				// cancelled or failed run is done again.
				try
				{
					if (updateCompleted)
						await markUpgradedOrAddUpgradeSettingRecord();
				}
				finally
				{
					platformServices.RestoreSleep();
					// Inner finally, so the lock is released even if writing the setting throws.
					applicationManagerService.UnlockApplication();
				}
			}

			logger.Debug("Exiting");	
		}

		/// <summary>
		/// Reads in a read-only scope and returns true when the update still has to run.
		/// </summary>
		private async Task<bool> hasPersonIdSavedForLaterBeenSet()
		{
			using (IDbContextReadOnlyScope dbContextScope = dbContextScopeFactory.CreateReadOnly())
			{
				var item = await upgradeSettingsService
					.FindAsync(UpgradeSetting.COMBINING_OF_SAVED_FOR_LATER_UPGRADE);
				if (item != null)
				{
					// Ordinal comparison: only an exact, case-sensitive match of FALSE counts.
					return string.CompareOrdinal(item.Value, UpgradeSetting.FALSE) == 0;
				}
				else
				{
					item = null;
					return true;
				}
			}
		}

		/// <summary>
		/// Writes the setting as TRUE in its own writable scope, separate from the face-update
		/// scope.
		/// </summary>
		private async Task markUpgradedOrAddUpgradeSettingRecord()
		{
			using (IDbContextScope dbContextScope = dbContextScopeFactory.Create())
			{
				//get the key-value pair that needs updating
				var item = await upgradeSettingsService.FindAsync(UpgradeSetting.COMBINING_OF_SAVED_FOR_LATER_UPGRADE);
				if (item == null)
				{
					// A new record also takes the current build number; an existing one keeps its
					// own.
					item = new Repository.Models.UpgradeSetting()
					{
						Key = UpgradeSetting.COMBINING_OF_SAVED_FOR_LATER_UPGRADE,
						Value = UpgradeSetting.TRUE,
						BuildNumber = platformServices.GetApplicationBuildNumber()
					};
					upgradeSettingsService.Add(item);
				}
				else
				{
					item.Value = UpgradeSetting.TRUE; //3.10.* change logic - never add a newer BuildNumber
					upgradeSettingsService.Update(item);
				}
				await dbContextScope.SaveChangesAsync();
				item = null;
			}
		}

		/// <summary>
		/// Always asks for an immediate run; on success the persisted job is deleted instead.
		/// </summary>
		public override DateTime? GetNextScheduledExecutionTime(bool lastAttemptWasSuccessful)
			=> DateTime.Now;

		protected override void MarkJobCompletedSuccessfully(DateTime completionTime, DateTime? nextScheduledExecuteTime)
		{
			base.MarkJobCompletedSuccessfully(completionTime, nextScheduledExecuteTime);

			using (IDbContextScope dbContextScope = dbContextScopeFactory.Create())
			{
				var persistedJob = ScheduledJobService.Find(this.ScheduledJobId);
				if (persistedJob != null)
				{
					// Wait blocks because this override is synchronous; a missing record is
					// skipped but SaveChanges still runs.
					ScheduledJobService.DeleteAsync(persistedJob).Wait();
				}
				dbContextScope.SaveChanges();
			}
		}

		private readonly IDbContextScopeFactory dbContextScopeFactory;
		private readonly IUpgradeSettingsService upgradeSettingsService;
		private readonly IPlatformServices platformServices;
		private readonly IApplicationManagerService applicationManagerService;
		private readonly IUserNotificationService userNotificationService;
		
		private IFaceService faceService;
		private IPeopleService peopleService;
		private INordetiaDataProviderService dataProviderService;
		/// <summary>
		/// Collects changed faces, people and orphaned person ids during a run;
		/// PublishChangesToDataProvider sends them after the save.
		/// </summary>
		private IEntityChangeTracker entityChangeTracker;
		private IScheduledJobService ScheduledJobService;
		private IFaceRecognitionService faceRecognitionService;
	}
}
