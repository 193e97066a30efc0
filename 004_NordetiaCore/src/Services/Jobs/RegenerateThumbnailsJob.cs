/*
 * Rebuilds the thumbnail of every face in the database. Faces are walked in Id order in chunks of
 * 25, and the place reached is kept in a progress counter that survives between Execute calls, so
 * a cancelled run resumes where it stopped. Execute pages through faces, hands each to
 * RegenerateFaceThumbnails, and saves each chunk in one scope; it then publishes the modified
 * faces and people through the change tracker and clears it. RegenerateFaceThumbnails builds a new
 * thumbnail from the first image file found on disk, repoints the face (and its person when
 * needed) and deletes the face's previous thumbnail.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using MvvmCross;
using NLog;
using Nordetia.Core.Resources;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Services.Jobs
{
	public sealed class RegenerateThumbnailsJob : BaseJob, IJob
	{
		private readonly IFaceService faceService;
		private readonly IPeopleService peopleService;
		private readonly IDbContextScopeFactory dbContextScopeFactory;
		private readonly IThumbnailService thumbnailService;
		private readonly IEntityChangeTracker entityChangeTracker;
		private static ILogger logger = LogManager.GetCurrentClassLogger();
		private readonly JobPriority jobPriority = JobPriority.Low;
		/// <summary>
		/// Null until the first Execute, then kept on the instance. TotalFaces is therefore counted
		/// once, and Progress, which is also the Skip offset of the next query, carries over to a
		/// later run.
		/// </summary>
		private ProgressCounters progressCounter;
		public JobPriority Priority
		{
			get { return this.jobPriority; }
		}

		public RegenerateThumbnailsJob(JobPriority jobPriority = JobPriority.Low)
		{
			this.faceService = Mvx.IoCProvider.Resolve<IFaceService>();
			this.peopleService = Mvx.IoCProvider.Resolve<IPeopleService>();
			this.dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
			this.thumbnailService = Mvx.IoCProvider.Resolve<IThumbnailService>();
			this.entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
			this.jobPriority = jobPriority;
		}

		public async Task Execute(CancellationToken token)
		{
			logger.Debug($"Execute() Begin. Last Progress: {this.progressCounter?.Progress}");
			var chunkSize = 25;

			if (this.progressCounter == null)
			{
				this.progressCounter = new ProgressCounters();
				using (dbContextScopeFactory.CreateReadOnly())
				{
					this.progressCounter.TotalFaces = this.faceService.GetQueryable().Count();
				}
			}
			// A fresh task id is taken on every run, even when resuming, and it is released in the
			// finally block below.
			this.progressCounter.TaskId = this.TaskReportingService.GetTaskId();
			this.TaskReportingService.ReportOngoingEvent(this.progressCounter.TaskId, Strings.Task_Report_RegenerateThumbnails, this.progressCounter.TotalFaces, this.progressCounter.Progress, Strings.Task_Category_Other);

			try
			{
				var bContinue = true;
				do
				{
					if (token.IsCancellationRequested)
					{
						logger.Debug("Cancellation requested");
						break;
					}
					using (var dbContextScope = this.dbContextScopeFactory.Create())
					{
						logger.Debug($"Querying face chunk starting at {this.progressCounter.Progress}");
						// Ordering by Id keeps pages stable between queries: with Progress at 50
						// this skips the first 50 faces and takes faces 51 to 75.
						var faces = await this.faceService.GetQueryable()
							.Include(f => f.NordetiaImage)
							.ThenInclude(i => i.ImageFiles)
							.OrderBy(f => f.Id)
							.Skip(this.progressCounter.Progress)
							.Take(chunkSize)
							.ToListAsync();
						// An empty page means every face has been visited. Breaking here also
						// leaves the do loop, skipping the save and publish for this empty pass.
						if (!faces.Any())
						{
							bContinue = false;
							break;
						}
						foreach (var face in faces)
						{
							// Cancelling mid-chunk stops the loop, but the faces already handled
							// are still saved and published below.
							if (token.IsCancellationRequested)
							{
								logger.Debug("Cancellation requested");
								bContinue = false;
								break;
							}
							await RegenerateFaceThumbnails(face);
							// Progress advances even when RegenerateFaceThumbnails returns early
							// for a face with no file on disk, so such faces are passed over
							// rather than retried.
							this.progressCounter.Progress += 1;
							this.TaskReportingService.ReportOngoingEvent(this.progressCounter.TaskId, Strings.Task_Report_RegenerateThumbnails, this.progressCounter.TotalFaces, this.progressCounter.Progress, Strings.Task_Category_Other);
						}
						await dbContextScope.SaveChangesAsync();
					}
					// Publishing runs after the scope is disposed, i.e. after the chunk's changes
					// are saved. Resetting the tracker keeps the next chunk from publishing them
					// again.
					await this.entityChangeTracker.PublishChangesToDataProvider();
					this.entityChangeTracker.ResetChanges();
				} while (bContinue);
			}
			finally
			{
				// Runs on normal end, cancellation and exceptions alike, so the task id is always
				// released.
				this.TaskReportingService.TaskCompleted(this.progressCounter.TaskId);
			}
			logger.Debug("Execute() completed");
		}

		private async Task RegenerateFaceThumbnails(Face face)
		{
			logger.Trace($"RegenerateFaceThumbnails( {face.Id} )");
			ImageFile faceImageFile = null;
			// Uses the first image file whose absolute path exists; each missing one is logged and
			// the next is tried.
			foreach (var ff in face.NordetiaImage.ImageFiles)
			{
				var absPath = ff.GetAbsoluteFilePath();
				if (System.IO.File.Exists(absPath))
				{
					faceImageFile = ff;
					break;
				}
				else
				{
					logger.Warn("The File at path {0} did not exist", absPath);
				}
			}
			if (faceImageFile == null)
			{
				logger.Warn($"Tag That Photo was unable to locate the source file for faceId {face.Id}");
				return;
			}
			Person person = null;
			if (face.PersonId != null)
			{
				person = await this.peopleService.FindAsync(face.PersonId.Value);
			}
			// True when the person's thumbnail is this face's current one, in which case the
			// person must follow the face to its new thumbnail.
			var faceIsAssociatedWithPrimaryPersonThumbnail = person?.ThumbnailId == face.ThumbnailId;
			var personThumbnailAssociationNeedsToRefreshForNewFace = false;
			// A person with no thumbnail, or whose thumbnail id no longer resolves to a thumbnail,
			// also takes this face's new thumbnail.
			if (person != null)
			{
				if (person.ThumbnailId == null)
				{
					personThumbnailAssociationNeedsToRefreshForNewFace = true;
				}
				else
				{
					var personThumbnail = await this.thumbnailService.GetThumbnailAsync(person.ThumbnailId.Value);
					if (personThumbnail == null)
						personThumbnailAssociationNeedsToRefreshForNewFace = true;
				}
			}
			// Captured before the face is repointed so the previous thumbnail can be deleted
			// afterwards.
			var oldThumbnailId = face.ThumbnailId;
			var faceThumbnail = this.thumbnailService.GenerateScaledFaceThumbnail(face.NordetiaImage, faceImageFile, face);
			await this.thumbnailService.SaveThumbnail(faceThumbnail);
			face.ThumbnailId = faceThumbnail.Id;
			this.faceService.Update(face);
			this.entityChangeTracker.AddModifiedFace(face);
			if (person != null && (faceIsAssociatedWithPrimaryPersonThumbnail || personThumbnailAssociationNeedsToRefreshForNewFace))
			{
				person.ThumbnailId = faceThumbnail.Id;
				this.peopleService.Update(person);
				this.entityChangeTracker.UpdateModifiedPerson(person);
			}
			// The deletion runs in a newly created scope, so it is saved by that scope's own
			// SaveChangesAsync rather than with the chunk's save. It is skipped when the face had
			// no thumbnail or the new thumbnail has the same id.
			if (oldThumbnailId != null && oldThumbnailId != faceThumbnail.Id)
			{
				using (var childContext = this.dbContextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
				{
					var oldThumbnail = await this.thumbnailService.GetThumbnailAsync(oldThumbnailId.Value);
					if (oldThumbnail != null)
					{
						this.thumbnailService.Delete(oldThumbnail);
						await childContext.SaveChangesAsync();
					}
				}
			}
			logger.Trace($"Regenerated thumbnail for faceId {face.Id}");
		}

		private class ProgressCounters
		{
			public int TaskId { get; set; }
			public int TotalFaces { get; set; }
			public int Progress { get; set; }
		}
	}
}
