/*
 * One file path row in the photo details pane. The path is normalized once, at construction, and a
 * left click opens the file explorer at that file.
 */
using MvvmCross;
using Nordetia.Core;
using Nordetia.Core.Services.Platform;

namespace Nordetia.ViewModels.PhotoDetails
{
    public class PhotoDetailsPaneFilePathItem
    {
        public string FilePath { get; private set; }

        private MvvmCross.Commands.MvxCommand filePathLeftClickCommand;
        public MvvmCross.Commands.MvxCommand FilePathLeftClickCommand
        {
            get
            {
                // The command is created lazily on first access and reused after that.
                if (filePathLeftClickCommand == null)
                    filePathLeftClickCommand = new MvvmCross.Commands.MvxCommand(() => FilePathLeftClick());
                return filePathLeftClickCommand;
            }
        }

        public PhotoDetailsPaneFilePathItem(string filePath)
        {
            FilePath = IOUtilities.NormalizePath(filePath);
        }

        private void FilePathLeftClick()
        {
            // The service is resolved from the container on each click instead of being kept, so
            // it must be registered by the time a click happens.
            IPlatformServices platformServices = Mvx.IoCProvider.Resolve<IPlatformServices>();
            platformServices.LaunchFileExplorerWithFile(FilePath);
        }
    }
}
