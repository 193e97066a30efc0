/*
 * Opens the photo viewer for image files named in a pipe request. The payload is split on '|' into
 * paths. Each path is resolved first to its library, then, inside a read-only scope, to the image
 * and to the one file whose absolute path matches case-insensitively. Matching files are
 * collected. If any are found, navigation to the viewer in edit-all mode is queued on the UI
 * dispatcher and a success reply is returned at once. Otherwise a formatted not-found reply is
 * returned.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PipeHandlers.Base;

namespace PipeHandlers
{
	internal class ImageListHandler : PipeHandlerBase
	{
		private static NLog.ILogger logger;
		public override string CommandName
		{
			get { return StringTable.StringTable.GetResourceString(524); }
		}

		public override Nordetia.Windows.Ipc.PipeMessage HandleMessage(Nordetia.Windows.Ipc.PipeMessage message)
		{
			logger.Debug(StringTable.StringTable.GetResourceString(86186), message.ToString());
			// For "a.jpg|b.jpg" this gives two paths, while an empty payload gives a single empty
			// string rather than an empty array.
			string[] paths=message.Payload.Split(new char[1] { '|' });
			if (paths == null || paths.Length == 0)
			{
				return Nordetia.Windows.Ipc.PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), StringTable.StringTable.GetResourceString(86406));
			}
			Nordetia.Core.Services.Entities.ILibraryService libraryService=MvvmCross.Mvx.IoCProvider.Resolve<Nordetia.Core.Services.Entities.ILibraryService>();
			Nordetia.Core.Services.Entities.INordetiaImageService imageService=MvvmCross.Mvx.IoCProvider.Resolve<Nordetia.Core.Services.Entities.INordetiaImageService>();
			MvvmCross.Navigation.IMvxNavigationService navigationService=MvvmCross.Mvx.IoCProvider.Resolve<MvvmCross.Navigation.IMvxNavigationService>();
			// This flag becomes true exactly when imageFiles gains its first entry.
			bool found=false;
			List<Nordetia.Repository.Models.ImageFile> imageFiles=new List<Nordetia.Repository.Models.ImageFile>();
			foreach (string path in paths)
			{
				// A path whose library can't be found is skipped without any reply or log entry.
				Nordetia.Repository.Models.Library library=libraryService.FindLibraryFromPath(path);
				if (library != null)
				{
					// The image and its ImageFiles collection are both read while this read-only
					// scope is open. Only the chosen ImageFile objects are kept after the scope is
					// disposed.
					using (GetScopeFactory().CreateReadOnly())
					{
						Nordetia.Repository.Models.NordetiaImage image=imageService.GetNordetiaImage(library, path);
						if (image != null)
						{
							string filePath=path.ToLower();
							// Both sides are lower-cased, so "C:\Pics\A.JPG" matches a file
							// resolving to "c:\pics\a.jpg". Only the first match is taken per
							// path. A path repeated in the payload adds the same file twice.
							Nordetia.Repository.Models.ImageFile imageFile=image.ImageFiles.FirstOrDefault(file => Nordetia.Core.EntityExtensions.GetAbsoluteFilePath(file, library).ToLower() == filePath);
							if (imageFile != null)
							{
								found=true;
								imageFiles.Add(imageFile);
							}
						}
					}
				}
			}
			if (found)
			{
				Nordetia.ViewModels.PhotoViewerViewModelParams viewerParams=new Nordetia.ViewModels.PhotoViewerViewModelParams
				{
					ImageFiles = imageFiles,
					EditAllMode = true
				};
				// BeginInvoke queues the navigation on the application's dispatcher and returns
				// without waiting. The success reply below is therefore sent before the viewer
				// opens, and it doesn't depend on whether navigation succeeds.
				Application.Current.Dispatcher.BeginInvoke(new System.Action(() => navigationService.Navigate<Nordetia.ViewModels.PhotoViewerViewModel, Nordetia.ViewModels.PhotoViewerViewModelParams>(viewerParams)));
				return Nordetia.Windows.Ipc.PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), StringTable.StringTable.GetResourceString(86490));
			}
			// Resource 86498 is a format string filled with two resource strings and the '|'
			// separator character.
			return Nordetia.Windows.Ipc.PipeMessage.CreatePipeMessage(StringTable.StringTable.GetResourceString(718), string.Format(StringTable.StringTable.GetResourceString(86498), StringTable.StringTable.GetResourceString(86520), '|', StringTable.StringTable.GetResourceString(86542)));
		}

		static ImageListHandler()
		{
			logger=NLog.LogManager.GetCurrentClassLogger();
		}
	}
}
