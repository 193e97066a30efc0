/*
 * Rebuilds the stored thumbnail of every face in batches of 25. Each face's old thumbnail record
 * is replaced with a newly scaled one, and a person's cover thumbnail is moved along with it.
 * Execute counts the faces once into a ProgressState kept on the job instance, so a later Execute
 * call on the same instance resumes at the saved offset. Each batch is processed and saved in a
 * joined context scope, then the tracked face and person changes are published and reset.
 * Cancellation is checked before each batch and before each face, and the task is reported
 * completed on every exit path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Resources2;
using EntityFrameworkCore.DbContextScope;
using Microsoft.EntityFrameworkCore;
using MvvmCross;
using NLog;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Jobs
{
	public sealed class RegenerateThumbnailsJob : BaseJob, IJob
	{
		private static ILogger Logger = LogManager.GetCurrentClassLogger();

		private readonly IFaceService _faceService;

		private readonly IPeopleService _peopleService;

		private readonly IDbContextScopeFactory _contextScopeFactory;

		private readonly IThumbnailService _thumbnailService;

		private readonly IEntityChangeTracker _entityChangeTracker;

		/// <summary>
		/// Created and counted only on the first Execute and kept afterwards, so its Progress
		/// doubles as the Skip offset for resuming.
		/// </summary>
		private ProgressState _mainProgress;

		private JobPriority _priority;

		public JobPriority Priority
		{
			get
			{
				return _priority;
			}
		}

		public RegenerateThumbnailsJob(JobPriority jobPriority = JobPriority.Low)
		{
			_faceService = Mvx.IoCProvider.Resolve<IFaceService>();
			_peopleService = Mvx.IoCProvider.Resolve<IPeopleService>();
			_contextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
			_thumbnailService = Mvx.IoCProvider.Resolve<IThumbnailService>();
			_entityChangeTracker = Mvx.IoCProvider.Resolve<IEntityChangeTracker>();
			_priority = jobPriority;
		}

		public async Task Execute(CancellationToken token)
		{
			Logger.Debug(string.Format("The task {0} is starting.", this._mainProgress?.Progress));

			// Batch size. Progress grows by one per face, so a full batch advances the offset by
			// exactly this amount.
			int num = 25;
			if (this._mainProgress == null)
			{
				this._mainProgress = new ProgressState();
				// The total is fixed at the first run; faces added later are not counted in it.
				using (this._contextScopeFactory.CreateReadOnly(DbContextScopeOption.JoinExisting))
				{
					this._mainProgress.SetTotal(this._faceService.GetQueryable().Count<Face>());
				}
			}
			this._mainProgress.SetTaskId(base.TaskReportingService.GetTaskId());
			base.TaskReportingService.ReportOngoingEvent(this._mainProgress.GetTaskId(), StringResources.Task_Report_RegenerateThumbnails, this._mainProgress.GetTotal(), this._mainProgress.Progress, StringResources.Task_Category_Maintenance);
			try
			{
				// Set false only by a cancellation inside the batch loop; otherwise the loop ends
				// on an empty batch.
				bool keepRunning = true;
				do
				{
					if (token.IsCancellationRequested)
					{
						Logger.Debug("The task has been cancelled.");
						break;
					}
					using (IDbContextScope dbContextScope = this._contextScopeFactory.Create(DbContextScopeOption.JoinExisting))
					{
						Logger.Debug(string.Format("Load faces starting from {0}.", this._mainProgress.Progress));
						// The query is sorted by Id before Skip/Take, so each batch is taken from
						// the ordered query; the offset is the count of
						// faces already handled, 25 at a time.
						List<Face> faces = await (from f in this._faceService.GetQueryable().Include((Face f) => f.NordetiaImage).ThenInclude((NordetiaImage i) => i.ImageFiles)
							orderby f.Id
							select f).Skip(this._mainProgress.Progress)
							.Take(num)
							.ToListAsync(default(CancellationToken));
						// With 60 faces, offsets 0, 25 and 50 return 25, 25 and 10 faces, and
						// offset 60 returns none, which ends the loop.
						if (!faces.Any<Face>())
						{
							break;
						}
						foreach (Face current in faces)
						{
							if (token.IsCancellationRequested)
							{
								Logger.Debug("The task has been cancelled.");
								keepRunning = false;
								break;
							}
							await RegenerateFaceThumbnail(current);
							this._mainProgress.Progress++;
							base.TaskReportingService.ReportOngoingEvent(this._mainProgress.GetTaskId(), StringResources.Task_Report_RegenerateThumbnails, this._mainProgress.GetTotal(), this._mainProgress.Progress, StringResources.Task_Category_Maintenance);
						}
						// Also runs after a cancelled partial batch, so faces already handled keep
						// their new ThumbnailId.
						await dbContextScope.SaveChangesAsync();
					}
					// Runs once per batch after the scope is disposed; the reset keeps the changes
					// from being published again with the next batch.
					await this._entityChangeTracker.PublishChangesToDataProvider();
					this._entityChangeTracker.ResetChanges();
				}
				while (keepRunning);
			}
			finally
			{
				base.TaskReportingService.TaskCompleted(this._mainProgress.GetTaskId());
			}
			Logger.Debug("The task is ending.");
		}

		/// <summary>
		/// Uses the first image file that exists on disk. If none exists, the face is skipped
		/// without any change.
		/// </summary>
		private async Task RegenerateFaceThumbnail(Face face)
		{
			Logger.Trace(string.Format("Generating thumbnail for face {0}.", face.Id));

			ImageFile existingFile = null;
			foreach (ImageFile current in face.NordetiaImage.ImageFiles)
			{
				string absoluteFilePath = current.GetAbsoluteFilePath();
				if (File.Exists(absoluteFilePath))
				{
					existingFile = current;
					break;
				}
				Logger.Warn("The image file at this path, has not been found: {0}.", absoluteFilePath);
			}
			if (existingFile == null)
			{
				Logger.Warn(string.Format("No existing ImageFile was found for the Face {0}", face.Id));
				return;
			}
			Person person = null;

			if (face.PersonId.HasValue)
			{
				person = await this._peopleService.FindAsync(new object[]
				{
					face.PersonId.Value
				});
			}
			// Both sides default to 0, so a person and a face that both lack a thumbnail also
			// match, and the person gets the new one. With no person the result is false.
			bool updateCovertoPerson = person?.ThumbnailId.GetValueOrDefault() == face.ThumbnailId.GetValueOrDefault();
			if (face.ThumbnailId.HasValue)
			{
				// A separate new scope saves the deletion at once, apart from the batch's scope.
				using (IDbContextScope dbContextScope = this._contextScopeFactory.Create(DbContextScopeOption.ForceCreateNew))
				{
					Thumbnail oldThumbnail = await this._thumbnailService.GetThumbnailAsync(face.ThumbnailId.Value);
					if (oldThumbnail != null)
					{
						this._thumbnailService.Delete(oldThumbnail);
						await dbContextScope.SaveChangesAsync();
					}
				}
			}
			Thumbnail thumbnail2 = this._thumbnailService.GenerateScaledFaceThumbnail(face.NordetiaImage, existingFile, face);
			await this._thumbnailService.SaveThumbnail(thumbnail2);
			// The Id is read after SaveThumbnail, so the face points at the saved record.
			face.ThumbnailId = new long?(thumbnail2.Id);
			this._faceService.Update(face);
			this._entityChangeTracker.AddModifiedFace(face);
			if (updateCovertoPerson)
			{
				person.ThumbnailId = new long?(thumbnail2.Id);
				this._peopleService.Update(person);
				this._entityChangeTracker.AddModifiedPerson(person);
			}
			Logger.Trace(string.Format("Thumbnail for face {0} is regenerated.", face.Id));
		}

		/// <summary>
		/// Holds the reporting task id, the total face count and the number of faces handled so
		/// far.
		/// </summary>
		private class ProgressState
		{
			private int _taskId;

			private int _total;

			private int _progress;

			public int GetTaskId()
			{
				return _taskId;
			}

			public void SetTaskId(int taskId)
			{
				_taskId = taskId;
			}

			public int GetTotal()
			{
				return _total;
			}

			public void SetTotal(int total)
			{
				_total = total;
			}

			public int Progress
			{
				get
				{
					return _progress;
				}
				set
				{
					_progress = value;
				}
			}
		}
	}
}
