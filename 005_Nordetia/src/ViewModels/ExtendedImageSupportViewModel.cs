/*
 * Shows two bundled sample images in formats that need resolving before display. On first
 * initialization, a background task copies each file from the Images folder beside the entry
 * assembly into the platform's local data folder. It then asks the image utilities for a natively
 * supported path and publishes both results to ExtendedSampleImage objects on the main thread.
 * IsBusy stays true while that task runs. When the view disappears, the copies and their proxy
 * JPEG files are deleted from local storage.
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
    public class ExtendedImageSupportViewModel : NordetiaViewModel
    {
        private readonly IImageFileUtilities _imageFileUtilities;
        private readonly IJpegImageConverter _jpegImageConverter;
        private readonly IPlatformServices _platformServices;

        /// <summary>
        /// Guards Initialize so the copy task starts only once per instance, even if Initialize is
        /// called again.
        /// </summary>
        private bool _isInitialized;

        private bool _isBusy = false;
        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        private readonly ExtendedSampleImage _rawImage = new ExtendedSampleImage();

        public ExtendedSampleImage RawImage => _rawImage;

        private readonly ExtendedSampleImage _heicImage = new ExtendedSampleImage();

        public ExtendedSampleImage HeicImage => _heicImage;

        private IMvxCommand _closeCommand;

        public IMvxCommand CloseCommand => _closeCommand ??= new MvxCommand(Close);

        public ExtendedImageSupportViewModel(IImageFileUtilities imageFileUtilities,
            IJpegImageConverter jpegImageConverter, IPlatformServices platformServices)
        {
            _imageFileUtilities = imageFileUtilities;
            _jpegImageConverter = jpegImageConverter;
            _platformServices = platformServices;
        }

        public override Task Initialize()
        {
            if (!_isInitialized)
            {
                IsBusy = true;
                // Initialize does not await this task and returns a completed task, so the view
                // appears at once while IsBusy reports the work in progress.
                Task.Run(() =>
                {
                    try
                    {
                        RawImage.ImageFileName = "Biden.raw";
                        HeicImage.ImageFileName = "Obama.heic";

                        var extendedImagePath =
                            Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Images");

                        var localStorageLocation = _platformServices.LocalDataFolder;

                        // PrepareImageFile returns null on any failure, which leaves that one
                        // image unavailable without stopping the other.
                        var rawImagePath = PrepareImageFile(Path.Combine(extendedImagePath, "Biden.raw"),
                            Path.Combine(localStorageLocation, "Biden.raw"));
                        var heicImagePath = PrepareImageFile(Path.Combine(extendedImagePath, "Obama.heic"),
                            Path.Combine(localStorageLocation, "Obama.heic"));

                        // The paths are assigned on the main thread because setting them raises
                        // property change notifications that bound views react to.
                        InvokeOnMainThread(() =>
                        {
                            RawImage.ImagePath = rawImagePath;
                            HeicImage.ImagePath = heicImagePath;
                        });
                    }
                    catch
                    {
                        RawImage.ImagePath = null;
                        HeicImage.ImagePath = null;
                    }
                    finally
                    {
                        // IsBusy is cleared in finally, so the busy state ends on both success and
                        // failure.
                        IsBusy = false;
                    }
                });
                _isInitialized = true;
            }

            return Task.CompletedTask;
        }

        public override void ViewDisappeared()
        {
            try
            {
                var localStorageLocation = _platformServices.LocalDataFolder;
                var rawImagePath = Path.Combine(localStorageLocation, "Biden.raw");
                var heicImagePath = Path.Combine(localStorageLocation, "Obama.heic");

                // Both the proxy and the copied file are removed for each image. Errors are
                // swallowed, so base.ViewDisappeared is always reached.
                RemoveProxyAndFile(heicImagePath);
                RemoveProxyAndFile(rawImagePath);

                Thread.Sleep(1000);
            }
            catch (Exception)
            {
                // ignore
            }

            base.ViewDisappeared();
        }

        private string PrepareImageFile(string source, string destination)
        {
            try
            {
                // Any earlier copy and its proxy are removed before overwriting, so nothing from a
                // previous visit is left beside the new copy.
                RemoveProxyAndFile(destination);
                File.Copy(source, destination, true);
                return _imageFileUtilities.ResolveNativelySupportedFile(destination);
            }
            catch
            {
                return null;
            }
        }

        private void RemoveProxyAndFile(string source)
        {
            // The image utilities derive the proxy path from the source path. Each file is deleted
            // only if it exists, so calling this on a missing file does nothing.
            var sourceProxy = _imageFileUtilities.GetProxyJpegFilePath(source);
            if (File.Exists(sourceProxy))
            {
                sourceProxy.DeleteFile();
            }

            if (File.Exists(source))
            {
                source.DeleteFile();
            }
        }

        public void NavigateToHelpUrl(string url)
        {
            _platformServices.LaunchExternalUrl(url);
        }

        private void Close()
        {
            NavigationService.Close(this);
        }
    }
}
