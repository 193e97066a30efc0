/*
 * Imports the images a provider lists for one library, sends those that need face detection to the
 * detection service in throttled batches, and records progress so an interrupted run can resume.
 * ExecuteRecurringJob drives the read loop, and ProcessCompletedJob finishes each detected image;
 * both advance a shared ProgressCounters and save it as LastImportedIdx in the serialized job
 * data. On a restart, that count of images is read past before work continues. A failed run is
 * rescheduled to run at once. A successful run deletes its own scheduled-job record and asks the
 * scheduler to check the library's job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Resources2;
using EntityFrameworkCore.DbContextScope;
using Newtonsoft.Json;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Import;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Jobs
{
	public class JalroliaImportJob : PersistentJob<JalroliaImportJobData>
	{
		public override JobPriority Priority => JobPriority.Normal;

		/// <summary>
		/// Runs the whole import in one pass. It prepares the export file, counts the images, and
		/// skips the images already imported. It then streams the remaining images, keeping at most
		/// four detections pending, and drains the rest before it finishes.
		/// </summary>
		public override async Task ExecuteRecurringJob(ScheduledJob job, CancellationToken token)
		{
			Library library = this.libraryService.GetLibrary(this.JobData.LibraryId);
			if (library == null) { this.logger.Info("Library not found [library Id={id}]", this.JobData.LibraryId); } else
			{
				IImageImportProvider provider = new JalroliaImportProvider();
				ProgressCounters state = new ProgressCounters
				{
					scheduledJob = job,
					taskId = this.TaskReportingService.GetTaskId()
				};
				try
				{
					this.TaskReportingService.ReportOngoingEvent(state.taskId, StringResources.Task_ImportJalroliaDataJob_Preparing, StringResources.Task_Category_Jalrolia);

					// A count of zero or less means a fresh start, so the export XML file is
					// rebuilt. On a resume the existing file is kept.
					if (this.JobData.LastImportedIdx <= 0)
					{
						this.jalroliaExportService.DeleteLibraryXmlFile(library.Path);
						this.jalroliaExportService.CreateExportXMLFile(library.Path);
					}

					// The provider is opened once only to count the images, then reopened so that
					// reading starts again from the first image.
					provider.Open(library.Path);
					try
					{
						state.totalImages = provider.TotalImages();
					}
					finally
					{
						provider.Close();
					}
					provider.Open(library.Path);
					this.logger.Debug("Skipping previously imported images: {numSkipped}", this.JobData.LastImportedIdx);
					int i = 0;
					// Reads past the images counted in an earlier run. The loop stops early if the
					// provider runs out, so i holds the number actually skipped: with
					// LastImportedIdx 120 and only 100 images, i ends at 100.
					for (; i < this.JobData.LastImportedIdx && provider.ReadImageFast(); i++)
					{
					}

					if (token.IsCancellationRequested)
					{
						this.logger.Info("Cancelled");
						return;
					}

					state.processedImages = i;

					// It is a dictionary of the images that are included in the current batch of detections.
					Dictionary<long, NordetiaImage> nordetiaImages = new Dictionary<long, NordetiaImage>();

					while (true)
					{
						try
						{
							ImportableImage currentImage = null;
							if (provider.ReadImage(out currentImage))
							{
								int pendingJobCount = this.faceDetectionService.GetPendingJobCount();
								// Throttle: with four or more detections pending, the loop polls
								// every 200 ms until at least one result is ready. It processes
								// those results, then removes their images from the batch
								// dictionary so they are no longer counted as in flight.
								if (pendingJobCount >= 4)
								{
									this.logger.Debug("Waiting for jobs to complete...");
									var completedJobs = await this.faceDetectionService.GetCompletedJobs();
									while (completedJobs.Length == 0)
									{
										await Task.Delay(200);
										completedJobs = await this.faceDetectionService.GetCompletedJobs();
									}
									this.logger.Debug("Proceed to next batch. {count} completed jobs.", completedJobs.Length);
									await ProcessCompletedJob(completedJobs, state, token);
									foreach (var item in completedJobs)
									{
										if (item.State is ImageFileOperationResult fileResult)
										{
											if (nordetiaImages.ContainsKey(fileResult.NordetiaImage.Id))
											{
												nordetiaImages.Remove(fileResult.NordetiaImage.Id);
											}
										}
									}
								}

								if (token.IsCancellationRequested)
								{
									this.logger.Info("Cancelled");
									return;
								}

								// Make sure the path is a subfolder of the current library.
								if (!IOUtilities.IsSubPathOf(currentImage.Path, library.Path))
								{
									this.logger.Warn("Skipping image located in external folder. (Performance warning: Files must remain in the library folder (~/.TagMyPics/Library/Media/* by default))");
									continue;
								}

								// Load the image and import it into the current library.
								ImageFileOperationResult iResult = this.imageFileManagerService.FileCreated(library, currentImage.Path, new ImageFileManagerServiceOptions() { ReportTask = false });
								// Queue the image for detection if it requires processing.
								if (!nordetiaImages.ContainsKey(iResult.NordetiaImage.Id) && iResult.NordetiaImage.RequiresProcessing())
								{
									// The dictionary is used to track the files that are included in the current batch of detections.
									// As soon as the detection is complete the file gets removed from the dictionary.
									nordetiaImages.Add(iResult.NordetiaImage.Id, iResult.NordetiaImage);
									await this.faceDetectionService.EnqueueImageForDetection(iResult.NordetiaImage, currentImage);
								}  
								else
								{
									// Reports a one-based position: after 9 processed images this
									// image is shown as 10 of totalImages.
									this.TaskReportingService.ReportOngoingEvent(state.taskId, string.Format(StringResources.Task_ImportJalroliaData_ProcessingFile, currentImage.Path), state.totalImages, state.processedImages + 1, StringResources.Task_Category_Jalrolia);
									state.processedImages++;

									// Progress is saved here only while no detection is pending, so this
									// image is not counted in place of one still in detection. The same
									// saving is done in ProcessCompletedJob for detected images.
									if (this.faceDetectionService.GetPendingJobCount() == 0)
									{
										this.JobData.LastImportedIdx = state.processedImages;
										state.scheduledJob.JobData = JsonConvert.SerializeObject(this.JobData);
										await this.scheduledJobService.UpdateAsync(state.scheduledJob, true);
									}
								}
							}
							else
							{
								break;
							}
						}
						catch (Exception ex)
						{
							// A failure on one image is only logged, and the loop moves on to the
							// next image. The loop ends only when ReadImage returns false.
							this.logger.Error(ex, "Failed to import file");
						}
					}
					if (token.IsCancellationRequested)
					{
						this.logger.Info("Cancelled");
						return;
					}

					// Waiting for remaining jobs to complete...
					this.logger.Debug("Waiting for remaining processing jobs to complete...");
					// Drains every detection still pending before the export file is deleted, so
					// each queued image is processed and counted.
					while (this.faceDetectionService.GetPendingJobCount() > 0)
					{
						var completedJobs = await this.faceDetectionService.GetCompletedJobs();
						while (completedJobs.Length == 0)
						{
							await Task.Delay(200);
							completedJobs = await this.faceDetectionService.GetCompletedJobs();
						}
						this.logger.Debug("Final batch length is: {count}", completedJobs?.Length);
						await ProcessCompletedJob(completedJobs, state, token);
					}
					this.jalroliaExportService.DeleteLibraryXmlFile(library.Path);

					nordetiaImages = null;
				}
				catch (Exception ex)
				{
					this.logger.Error(ex, "Failed to process file");
					// Rethrown after logging so that the run is seen as failed. The finally block
					// still closes the provider and completes the task report, including on the
					// early cancellation returns.
					throw;
				}
				finally
				{
					provider.Close();
					this.TaskReportingService.TaskCompleted(state.taskId);
				}
				this.logger.Debug("Exiting Job");
			}
		}

		/// <summary>
		/// Finishes each completed detection in order: it reports progress, processes the image,
		/// then saves the new count as LastImportedIdx. Cancellation is checked only after the
		/// save, so the image just processed stays counted. After each image it pauses for the CPU
		/// sleep time from the settings. An error on one result is logged, and the loop continues
		/// with the next result.
		/// </summary>
		private async Task ProcessCompletedJob(ImageFaceDetectionResult[] completedJobs, ProgressCounters progressCounters, CancellationToken token)
		{
			foreach (var completedJob in completedJobs)
			{	
				try
				{
					this.logger.Debug("Processing file {file}", completedJob.NordetiaImage.Name);
					this.TaskReportingService.ReportOngoingEvent(progressCounters.taskId, string.Format(StringResources.Task_ImportJalroliaData_ProcessingFile, Path.GetFileName(((ImportableImage)completedJob.State).Path)), progressCounters.totalImages, progressCounters.processedImages + 1, StringResources.Task_Category_Jalrolia);
					await this.imageFileProcessor.ProcessJalroliaImage(completedJob);

					progressCounters.processedImages++;

					this.JobData.LastImportedIdx = progressCounters.processedImages;
					progressCounters.scheduledJob.JobData = JsonConvert.SerializeObject(this.JobData);
					await this.scheduledJobService.UpdateAsync(progressCounters.scheduledJob, true);

					if (token.IsCancellationRequested)
					{
						this.logger.Info("Cancelled");
						return;
					}

					var settings = this.settingsService.GetSettings();
					await Task.Delay(this.settingsService.GetCpuSleepTime(settings), token);
				}
				catch (Exception ex)
				{
					this.logger.Error(ex, "Failed to import {imageName}", new object[] { completedJob.NordetiaImage.Name });
				}
			}
		}

		/// <summary>
		/// Mutable state shared by ExecuteRecurringJob and ProcessCompletedJob. processedImages is
		/// the value written to LastImportedIdx, and scheduledJob is the record whose JobData is
		/// rewritten on each save.
		/// </summary>
		private class ProgressCounters
		{
			public ScheduledJob scheduledJob;
			public int taskId;
			public int totalImages;
			public int processedImages;
		}

		private ILibraryService libraryService;
		private IDbContextScopeFactory dbContextScopeFactory;
		private IImageFileManagerService imageFileManagerService;
		private INordetiaImageFileProcessor imageFileProcessor;
		private IScheduledJobService scheduledJobService;
		private IJobScheduler jobScheduler;
		private IJalroliaExportService jalroliaExportService;
		private ISettingsService settingsService;
		private IFaceDetectionService faceDetectionService;

		/// <summary>
		/// After a failure, the job is rescheduled for the current time so that it retries at once.
		/// After a success it returns null, leaving no further run.
		/// </summary>
		public override DateTime? GetNextScheduledExecutionTime(bool lastAttemptWasSuccessful)
		{
			if (!lastAttemptWasSuccessful)
			{
				this.logger.Info("Schedule job to run immediately.");
				return DateTime.Now;
			}
			return null;
		}

		/// <summary>
		/// After the base bookkeeping, the job's own ScheduledJob row is deleted. The deletion and
		/// the save happen inside one DbContextScope, and the code blocks on the delete. If the
		/// library still exists, the scheduler is then asked to check its library job using the
		/// current time.
		/// </summary>
		protected override void MarkJobCompletedSuccessfully(DateTime completionTime, DateTime? nextScheduledExecuteTime)
		{
			base.MarkJobCompletedSuccessfully(completionTime, nextScheduledExecuteTime);

			using (IDbContextScope dbContextScope = this.dbContextScopeFactory.Create())
			{
				ScheduledJob scheduledJob = this.scheduledJobService.Find(this.ScheduledJobId);
				if (scheduledJob != null)
				{
					this.scheduledJobService.DeleteAsync(scheduledJob, false).Wait();
				}
				dbContextScope.SaveChanges();
			}

			Library byId = this.libraryService.GetLibrary(this.JobData.LibraryId);
			if (byId != null)
			{
				this.jobScheduler.CheckScheduleLibraryJob(byId, DateTime.Now);
			}
		}
	}
}
