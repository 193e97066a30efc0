/*
 * Copies image files, looked up by id, into a folder the user chooses, and provides the dialog for
 * choosing that folder. CanExportToDestination gates ExportPhotos: the folder must exist and must
 * not resolve to a library. ExportPhotos works inside one read-only database scope. For each image
 * it resolves the library to build the absolute source path, then uses GetSafeDestinationFile so
 * that existing files in the destination keep their names.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using App.Resources2;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;
using FolderPickerDialogOptions = Nordetia.Core.Services.Platform.FolderPickerDialogOptions;

namespace Nordetia.Core.Services.Export {
	public class PhotoExportService : DataAwareServiceBase, IPhotoExportService {
		/// <summary>
		/// These are the result codes of CanExportToDestination, and only zero lets an export
		/// proceed.
		/// </summary>
		private const int DestinationValid = 0;
		private const int DestinationMissing = 131088;
		private const int DestinationIsLibrary = 131090;

		private ILibraryService libraryService;
		private IImageFileService imageFileService;
		private IPlatformServices platformServices;
		private IDialogService dialogService;

		/// <summary>
		/// Checks run in order: a null, empty or nonexistent folder returns DestinationMissing
		/// before any library lookup, a folder that libraryService maps to a library returns
		/// DestinationIsLibrary, and anything else returns zero.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public int CanExportToDestination(string destinationFolder) {
			if (string.IsNullOrEmpty(destinationFolder)) {
				return DestinationMissing;
			}

			if (!Directory.Exists(destinationFolder)) {
				return DestinationMissing;
			}

			var library = this.libraryService.FindLibraryFromPath(destinationFolder);
			if (library != null) {
				return DestinationIsLibrary;
			}
			return DestinationValid;
		}

		/// <summary>
		/// An invalid destination throws InvalidOperationException, which is logged and rethrown. A
		/// failure on one image is logged and skipped so the remaining ids are still exported.
		/// Cancellation is checked only between images, so a copy already running finishes, and the
		/// method then returns normally.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public async Task ExportPhotos(string destinationFolder, long[] imageFileIds, CancellationToken token) {
			// A null imageFileIds throws here, before the try block, so it is not logged as an
			// export failure.
			Logger.Debug("ExportPhotos destinationFolder={0} count={1}", destinationFolder, imageFileIds.Length);

			try {
				using (var scope = this.DbContextScopeFactory.CreateReadOnly()) {
					if (this.CanExportToDestination(destinationFolder) != DestinationValid) {
						throw new InvalidOperationException($"Attempting to export to invalid destination {destinationFolder}");
					}
					for (int i = 0; i < imageFileIds.Length; i++) {
						if (token.IsCancellationRequested) {
							Logger.Debug("ExportPhotos cancelled");
							break;
						}

						try {
							// Unknown ids and source files missing on disk are logged as warnings
							// and skipped, without reaching the outer catch.
							var image = await this.imageFileService.FindAsync(imageFileIds[i]);
							if (image == null) {
								Logger.Warn("ExportPhotos did not find image for id {0}", imageFileIds[i]);
								continue;
							}
							var library = this.libraryService.GetLibrary(image.LibraryId);
						
							var imagePath = image.GetAbsoluteFilePath(library);
							if (!File.Exists(imagePath)) {
								Logger.Warn("ExportPhotos image id: {0} path: {1} not exist", imageFileIds[i], imagePath);
								continue;
							}

							// Only the file name is kept; when that name is already taken in the
							// destination, a numbered free name is chosen instead.
							var destinationPath = this.GetSafeDestinationFile(destinationFolder, Path.GetFileName(imagePath));
							if (File.Exists(destinationPath)) {
								Logger.Info($"Deleting existing photo file {destinationPath} for replacement");
								IOUtilities.DeleteFile(destinationPath, 5);
								Logger.Debug("Existing file deleted");
							}
							File.Copy(imagePath, destinationPath);
							Logger.Info("ExportPhotos copied image {0} to {1}", imagePath, destinationPath);
						}
						catch (Exception ex) {
							Logger.Error(ex, "ExportPhotos failed for imageId {0} continuing", imageFileIds[i]);
						}
					}
				}
			}
			catch (Exception ex) {
				Logger.Error(ex, "ExportPhotos failed");
				throw;
			}
		}

		/// <summary>
		/// Appends " (n)" before the extension, counting from 1 until a free name is found. For
		/// example, with photo.jpg and photo (1).jpg already present, it returns photo (2).jpg. The
		/// loop has no upper bound.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private string GetSafeDestinationFile(string destFolder, string source) {
			var dest = Path.Combine(destFolder, source);
			if (!File.Exists(dest)) {
				return dest;
			}
			var filename = Path.GetFileNameWithoutExtension(source);
			var extension = Path.GetExtension(source);

			var i = 1;
			while (true) {
				var destFilename = string.Format("{0} ({1}){2}", filename, i, extension);
				dest = Path.Combine(destFolder, destFilename);
				if (!File.Exists(dest)) return dest;
				i++;
			}
		}

		/// <summary>
		/// The picker starts in Pictures, falling back to Downloads, then the personal folder, then
		/// c:\. The selected path is returned only when the dialog returns OK, the folder exists
		/// and PathIsValidLibrary is true. If that last check fails, an alert is shown, and every
		/// other outcome returns string.Empty.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public string ChooseDestinationFolder() {
			var initialFolder = this.platformServices.GetKnownFolderPath(KnownFolder.MyPictures);
			if (!Directory.Exists(initialFolder))
			{
			    initialFolder = this.platformServices.GetKnownFolderPath(KnownFolder.Downloads);
			    if (!Directory.Exists(initialFolder)) {
			        initialFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			        if (!Directory.Exists(initialFolder)) {
			            initialFolder = @"c:\";
			        }
			    }
			}

			var folderOptions = new FolderPickerDialogOptions(){Title = StringResources.ImageExport_SelectButton_Text, InitialDirectory = initialFolder};
			var pickerResult = dialogService.FolderPickerDialog(folderOptions);
			if(pickerResult.DialogResult == DialogResult.OK) {
				if (Directory.Exists(pickerResult.SelectedPath)) {
					if (this.libraryService.PathIsValidLibrary(pickerResult.SelectedPath)) {
						return pickerResult.SelectedPath;
					}
					this.dialogService.AlertDialog(StringResources.Task_Export_Thumbnails_Library_Folder, StringResources.Export_Thumbnails_Title_Warning);
				}
			}
			return string.Empty;
		}
	}
}
