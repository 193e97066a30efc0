/*
 * Refreshes metadata for a list of image file paths on a thread-pool thread and replies to the
 * pipe before that work has run. Invalid paths are first removed from the payload by the pipe
 * server. The remaining '|'-separated paths are handed to a worker. The worker marks each known
 * image dirty, or creates the image when none exists, saves everything in one scope, and queues a
 * high-priority update job for the collected ids.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Zejji.Entity;
using MvvmCross;
using NLog;
using PipeHandlers.Base;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Nordetia.Windows.Ipc;
using Nordetia.Windows.Tray.Ipc;

namespace PipeHandlers.MetadataRefresh
{
	internal class MetadataRefreshPipeHandler : PipeHandlerBase
	{
		public override string CommandName
		{
			get
			{
				return StringTable.StringTable.GetResourceString(688);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override PipeMessage HandleMessage(PipeMessage pipeMessage)
		{
			MetadataRefreshWorker worker = new MetadataRefreshWorker();
			worker.Owner = this;
			MetadataRefreshPipeHandler.Logger.Debug(StringTable.StringTable.GetResourceString(86664));
			MetadataRefreshPipeHandler.Logger.Trace(StringTable.StringTable.GetResourceString(86708), pipeMessage.ToString());
			// The message is rebuilt with the cleaned payload and its original MessageType, so
			// that later logging and splitting see only the remaining paths.
			string validPayload = Mvx.IoCProvider.Resolve<IPipeServer>().RemoveInvalidFilePathFromPipeMessage(pipeMessage.Payload);
			pipeMessage = PipeMessage.CreatePipeMessage(pipeMessage.MessageType, validPayload);
			MetadataRefreshPipeHandler.Logger.Trace(StringTable.StringTable.GetResourceString(86772), pipeMessage.ToString());
			worker.paths = pipeMessage.Payload.Split(new char[] { '|' });
			if (worker.paths == null || worker.paths.Length == 0)
			{
				return PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), StringTable.StringTable.GetResourceString(86406));
			}
			// An empty payload splits into a single empty element and is rejected here. Only the
			// first element is checked, so an empty entry further along is passed to the worker.
			if (string.IsNullOrEmpty(worker.paths[0]))
			{
				return PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), string.Format(StringTable.StringTable.GetResourceString(86498), StringTable.StringTable.GetResourceString(86520), '|', StringTable.StringTable.GetResourceString(86846)));
			}
			MetadataRefreshPipeHandler.Logger.Debug(StringTable.StringTable.GetResourceString(86968), worker.paths.Length);
			// The reply below is sent before ProcessPaths runs, so it never reports what happened
			// to individual paths.
			ThreadPool.QueueUserWorkItem(new WaitCallback(worker.ProcessPaths));
			return PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), StringTable.StringTable.GetResourceString(86490));
		}

		static MetadataRefreshPipeHandler()
		{
			MetadataRefreshPipeHandler.Logger = LogManager.GetCurrentClassLogger();
		}

		private static ILogger Logger;

		/// <summary>
		/// Carries the handler and the split paths into the thread-pool callback.
		/// </summary>
		private sealed class MetadataRefreshWorker
		{
			/// <summary>
			/// Needed because GetScopeFactory is protected on the base class and is called from the
			/// worker thread.
			/// </summary>
			public MetadataRefreshPipeHandler Owner;

			public string[] paths;

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal void ProcessPaths(object state)
			{
				try
				{
					ILibraryService libraryService = Mvx.IoCProvider.Resolve<ILibraryService>();
					INordetiaImageService imageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();
					IImageFileManagerService imageFileManager = Mvx.IoCProvider.Resolve<IImageFileManagerService>();
					IJobQueue jobQueue = Mvx.IoCProvider.Resolve<IJobQueue>();
					int pathIndex = 0;
					List<long> imageIds = new List<long>();
					// A single scope covers every path. Nothing is saved until every path has been
					// handled.
					using (IDbContextScope dbContextScope = Owner.GetScopeFactory().Create(DbContextScopeOption.JoinExisting))
					{
						while (pathIndex < paths.Length)
						{
							string path = paths[pathIndex];
							MetadataRefreshPipeHandler.Logger.Debug(StringTable.StringTable.GetResourceString(89388), path);
							Library library = libraryService.FindLibraryFromPath(path);
							// A path outside every library is logged and skipped, and it adds no
							// id.
							if (library == null)
							{
								MetadataRefreshPipeHandler.Logger.Warn(StringTable.StringTable.GetResourceString(89430), path);
							}
							else
							{
								NordetiaImage nordetiaImage = imageService.GetNordetiaImage(library, path);
								if (nordetiaImage == null)
								{
									MetadataRefreshPipeHandler.Logger.Info(StringTable.StringTable.GetResourceString(89496));
									// A file with no image record is created through the file
									// manager, and the id of the new image is queued.
									ImageFileOperationResult imageFileOperationResult = imageFileManager.FileCreated(library, path);
									imageIds.Add(imageFileOperationResult.NordetiaImage.Id);
								}
								else
								{
									MetadataRefreshPipeHandler.Logger.Debug(StringTable.StringTable.GetResourceString(89604), path);
									// Sets the version one above the processed count and flags all
									// sections, so processed 2 gives version 3.
									nordetiaImage.MetadataVersion = nordetiaImage.MetadataProcessed + 1;
									nordetiaImage.DirtyMetadataSections = MetadataSections.All;
									imageService.Update(nordetiaImage);
									imageIds.Add(nordetiaImage.Id);
								}
							}
							pathIndex++;
						}
						dbContextScope.SaveChanges();
					}
					// Uses High priority, where the folder metadata handler uses VeryHigh.
					UpdateDirtyImagesMetadataJob updateDirtyImagesMetadataJob = new UpdateDirtyImagesMetadataJob(imageIds.ToArray(), JobPriority.High);
					jobQueue.EnqueueJob(updateDirtyImagesMetadataJob);
					MetadataRefreshPipeHandler.Logger.Debug(StringTable.StringTable.GetResourceString(89740));
				}
				catch (Exception ex)
				{
					MetadataRefreshPipeHandler.Logger.Error(ex, StringTable.StringTable.GetResourceString(89802));
				}
			}
		}
	}
}
