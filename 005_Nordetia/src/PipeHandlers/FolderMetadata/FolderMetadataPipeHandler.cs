/*
 * Marks the metadata of every image in one library folder as dirty, and then queues a job to
 * update those images. The payload must hold a single folder path. That path is matched to a
 * library, the folder's image files are loaded by library id and relative path, and each image is
 * changed inside one database scope. After the changes are saved, the collected image ids go to a
 * very-high-priority job. Every outcome is returned as a reply built from resource strings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Zejji.Entity;
using MvvmCross;
using NLog;
using PipeHandlers.Base;
using Nordetia.Core;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Jobs;
using Nordetia.Repository.Enums;
using Nordetia.Repository.Models;
using Nordetia.Windows.Ipc;

namespace PipeHandlers.FolderMetadata
{
	internal class FolderMetadataPipeHandler : PipeHandlerBase
	{
		public override string CommandName
		{
			get
			{
				return StringTable.StringTable.GetResourceString(578);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override PipeMessage HandleMessage(PipeMessage pipeMessage)
		{
			FolderMetadataPipeHandler.Logger.Debug(StringTable.StringTable.GetResourceString(87094));
			string[] parts = pipeMessage.Payload.Split(new char[] { '|' });
			// A payload that contains '|' splits into more than one part and is rejected. For
			// example, "a|b" gives two parts.
			if (parts == null || parts.Length != 1)
			{
				return PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), StringTable.StringTable.GetResourceString(86406));
			}
			INordetiaImageService imageService = Mvx.IoCProvider.Resolve<INordetiaImageService>();
			ILibraryService libraryService = Mvx.IoCProvider.Resolve<ILibraryService>();
			IJobQueue jobQueue = Mvx.IoCProvider.Resolve<IJobQueue>();
			string folderPath = parts[0];
			try
			{
				Library library = libraryService.FindLibraryFromPath(folderPath);
				if (library != null)
				{
					List<long> imageIds = new List<long>();
					using (IDbContextScope dbContextScope = this.GetScopeFactory().Create(DbContextScopeOption.JoinExisting))
					{
						// Image files are looked up relative to the library root, so the absolute
						// folder path is first made relative to library.Path.
						string relativeFolderPath = IOUtilities.MakeRelativePath(folderPath, library.Path);
						foreach (ImageFile imageFile in imageService.GetNordetiaImageFilesInFolder(library.Id, relativeFolderPath, true))
						{
							// Files that have no linked image are skipped, so imageIds can end up
							// empty, which still queues a job with no ids.
							if (imageFile.NordetiaImage != null)
							{
								// Sets the version one above the processed count, so
								// MetadataProcessed 4 gives MetadataVersion 5, and flags every
								// section.
								imageFile.NordetiaImage.MetadataVersion = imageFile.NordetiaImage.MetadataProcessed + 1;
								imageFile.NordetiaImage.DirtyMetadataSections = MetadataSections.All;
								imageIds.Add(imageFile.NordetiaImageId);
								imageService.Update(imageFile.NordetiaImage);
							}
						}
						// All updates in the loop are saved by this single SaveChanges, before the
						// job is built from the ids.
						dbContextScope.SaveChanges();
					}
					UpdateDirtyImagesMetadataJob updateDirtyImagesMetadataJob = new UpdateDirtyImagesMetadataJob(imageIds.ToArray(), JobPriority.VeryHigh);
					jobQueue.EnqueueJob(updateDirtyImagesMetadataJob);
				}
				else
				{
					return PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), StringTable.StringTable.GetResourceString(86520));
				}
			}
			catch (Exception ex)
			{
				FolderMetadataPipeHandler.Logger.Error(ex, StringTable.StringTable.GetResourceString(87128));
				return PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), StringTable.StringTable.GetResourceString(86520));
			}
			return PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), StringTable.StringTable.GetResourceString(86490));
		}

		static FolderMetadataPipeHandler()
		{
			FolderMetadataPipeHandler.Logger = LogManager.GetCurrentClassLogger();
		}

		private static ILogger Logger;
	}
}
