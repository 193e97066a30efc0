/*
 * One file path shown in the photo details pane. The path is normalized once when the item is
 * built, and a left click opens the platform file explorer on that file.
 */
using MvvmCross;
using MvvmCross.Commands;
using Nordetia.Core;
using Nordetia.Core.Services.Platform;

namespace Nordetia.ViewModels.PhotoDetails
{
    public class PhotoDetailsPaneFilePathItem
    {
        public string FilePath { get; private set; }

        public MvxCommand FilePathLeftClickCommand
        {
            get
            {
                if (_filePathLeftClicked == null)
                {
                    _filePathLeftClicked = new MvxCommand(FilePathLeftClicked);
                }
                return _filePathLeftClicked;
            }
        }

        private MvxCommand _filePathLeftClicked;

        public PhotoDetailsPaneFilePathItem(string filePath)
        {
            FilePath = IOUtilities.NormalizePath(filePath);
        }

        private void FilePathLeftClicked()
        {
            // Resolved from the MvvmCross IoC container on every click, so the constructor needs
            // only the path.
            IPlatformServices platformServices = Mvx.IoCProvider.Resolve<IPlatformServices>();
            platformServices.LaunchFileExplorerWithFile(FilePath);
        }
    }
}
