/*
 * Prepares a RAW and a HEIC sample image for display. It copies each from a resources folder next
 * to the entry assembly into the platform's local data folder, then resolves each copy into a
 * natively supported file. Initialize starts this work once on a background task, holds IsBusy
 * while it runs, and publishes the resulting paths on the main thread into two ExtendedSampleImage
 * objects. When the view disappears, the copies and their proxy JPEGs are deleted.
 * ExtendedSampleImage holds one image's path and file name and reports whether a path is set.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Nordetia.Core;
using Nordetia.Core.Services.Imaging;
using Nordetia.Core.Services.Platform;
namespace Nordetia.ViewModels
{
	public class ExtendedSampleImage : MvxViewModel
	{
		private string imagePath;

		private string imageFileName;

		public string ImagePath
		{
			get
			{
				return imagePath;
			}
			set
			{
				SetProperty(ref imagePath, value, "ImagePath");
				// ImageAvailable depends on ImagePath, so it is announced again on every set.
				RaisePropertyChanged("ImageAvailable");
			}
		}

		public string ImageFileName
		{
			get
			{
				return imageFileName;
			}
			set
			{
				SetProperty(ref imageFileName, value, "ImageFileName");
			}
		}

		public bool ImageAvailable => !string.IsNullOrEmpty(ImagePath);
	}
	public class ExtendedImageSupportViewModel : NordetiaViewModel
	{
		private const string HEIC_FILENAME = "sample.heic";

		private const string RAW_FILENAME = "sample.raw";

		private readonly IImageFileUtilities imageFileUtilities;

		private readonly IJpegImageConverter jpegImageConverter;

		private readonly IPlatformServices platformServices;

		private bool isInitialized;

		private bool isBusy;

		private IMvxCommand closeCommand;

		public bool IsBusy
		{
			get
			{
				return isBusy;
			}
			set
			{
				SetProperty(ref isBusy, value, "IsBusy");
			}
		}

		public IMvxCommand CloseCommand
		{
			get
			{
				IMvxCommand result;
				// The command is created on first access, and the same instance is returned
				// afterwards.
				if (closeCommand != null)
				{
					result = closeCommand;
				}
				else
				{
					result = (closeCommand = new MvxCommand(delegate
					{
						NavigationService.Close(this);
					}));
				}
				return result;
			}
		}

		public ExtendedSampleImage RawImage
		{
			get;
		} = new ExtendedSampleImage();


		public ExtendedSampleImage HeicImage
		{
			get;
		} = new ExtendedSampleImage();


		public ExtendedImageSupportViewModel(IImageFileUtilities imageFileUtilities, IJpegImageConverter jpegImageConverter, IPlatformServices platformServices)
			: base()
		{
			this.imageFileUtilities = imageFileUtilities;
			this.jpegImageConverter = jpegImageConverter;
			this.platformServices = platformServices;
		}

		public override Task Initialize()
		{
			// isInitialized turns repeated Initialize calls into no-ops. It is set as soon as the
			// task has been started, not when the task finishes.
			if (!isInitialized)
			{
				IsBusy = true;
				// The task is not awaited, so Initialize returns at once while copying and
				// decoding continue in the background.
				Task.Run(delegate
				{
					try
					{
						try
						{
							RawImage.ImageFileName = RAW_FILENAME;
							HeicImage.ImageFileName = HEIC_FILENAME;
							SetupSourceImages();
						}
						catch
						{
							// Any failure clears both paths, so neither image reports itself as
							// available.
							RawImage.ImagePath = null;
							HeicImage.ImagePath = null;
						}
					}
					finally
					{
						// IsBusy is reset from the background thread, whereas the paths are
						// assigned through InvokeOnMainThread.
						IsBusy = false;
					}
				});
				isInitialized = true;
			}
			return Task.CompletedTask;
		}

		public override void ViewDisappeared()
		{
			// Any exception during cleanup is ignored, so base.ViewDisappeared still runs.
			try
			{
				string localDataFolder = platformServices.LocalDataFolder;
				CleanupImage(Path.Combine(localDataFolder, HEIC_FILENAME));
				CleanupImage(Path.Combine(localDataFolder, RAW_FILENAME));
				Thread.Sleep(1000);
			}
			catch (Exception)
			{
			}
			base.ViewDisappeared();
		}

		private void SetupSourceImages()
		{
			// Samples are read from the Resources/RawHeic folder beside the entry assembly's file.
			string samplesFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Resources/RawHeic");
			string localDataFolder = platformServices.LocalDataFolder;
			string rawImagePath = CopyAndDecodeImage(Path.Combine(samplesFolder, RAW_FILENAME), Path.Combine(localDataFolder, RAW_FILENAME));
			string heicImagePath = CopyAndDecodeImage(Path.Combine(samplesFolder, HEIC_FILENAME), Path.Combine(localDataFolder, HEIC_FILENAME));
			// Both paths are assigned together on the main thread. Either one may be null if its
			// copy or decode failed.
			InvokeOnMainThread(delegate
			{
				RawImage.ImagePath = rawImagePath;
				HeicImage.ImagePath = heicImagePath;
			});
		}

		private string CopyAndDecodeImage(string sourcePath, string destPath)
		{
			try
			{
				// Removes any earlier copy and its proxy JPEG before copying again.
				CleanupImage(destPath);
				File.Copy(sourcePath, destPath, overwrite: true);
				// Returns whatever path ResolveNativelySupportedFile gives for the copy, not
				// destPath itself. Any exception along the way yields null instead of propagating.
				return imageFileUtilities.ResolveNativelySupportedFile(destPath);
			}
			catch
			{
				return null;
			}
		}

		private void CleanupImage(string filePath)
		{
			// The proxy JPEG path is derived from the image path, so both files are removed
			// together.
			string proxyJpegFilePath = imageFileUtilities.GetProxyJpegFilePath(filePath);
			if (File.Exists(proxyJpegFilePath))
			{
				IOUtilities.DeleteFile(proxyJpegFilePath, 1);
			}
			if (File.Exists(filePath))
			{
				IOUtilities.DeleteFile(filePath, 1);
			}
		}

		public void NavigateToHelpUrl(string url)
		{
			platformServices.LaunchExternalUrl(url);
		}
	}
}
