/*
 * Queues a very-high-priority scan of one folder in response to a pipe message. The payload must
 * be a single path. The path is matched to a library, and the scan is queued under that library's
 * id. An unknown library and any thrown exception both get the same reply. If neither occurs, a
 * different reply follows the enqueue.
 */
using System;
using System.Runtime.CompilerServices;
using MvvmCross;
using NLog;
using PipeHandlers.Base;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Repository.Models;
using Nordetia.Windows.Ipc;

namespace PipeHandlers.FolderScan
{
	internal class FolderScanPipeHandler : PipeHandlerBase
	{
		public override string CommandName
		{
			get
			{
				return StringTable.StringTable.GetResourceString(780);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override PipeMessage HandleMessage(PipeMessage pipeMessage)
		{
			FolderScanPipeHandler.Logger.Debug(StringTable.StringTable.GetResourceString(87094));
			string[] parts = pipeMessage.Payload.Split(new char[] { '|' });
			// A payload that contains '|' splits into more than one part and is rejected before
			// any service is resolved.
			if (parts == null || parts.Length != 1)
			{
				return PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), StringTable.StringTable.GetResourceString(86406));
			}
			ILibraryService libraryService = Mvx.IoCProvider.Resolve<ILibraryService>();
			IJobQueue jobQueue = Mvx.IoCProvider.Resolve<IJobQueue>();
			string folderPath = parts[0];
			try
			{
				Library library = libraryService.FindLibraryFromPath(folderPath);
				if (library != null)
				{
					// The folder path is passed on as received, not made relative to the library.
					jobQueue.EnqueueFolderScan(library.Id, folderPath, true, JobPriority.VeryHigh);
				}
				else
				{
					return PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), StringTable.StringTable.GetResourceString(86520));
				}
			}
			catch (Exception ex)
			{
				FolderScanPipeHandler.Logger.Error(ex, StringTable.StringTable.GetResourceString(87128));
				return PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), StringTable.StringTable.GetResourceString(86520));
			}
			return PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), StringTable.StringTable.GetResourceString(86490));
		}

		static FolderScanPipeHandler()
		{
			FolderScanPipeHandler.Logger = LogManager.GetCurrentClassLogger();
		}

		private static ILogger Logger;
	}
}
