using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text;

namespace Nordetia.Core.Services.Platform
{
    /// <summary>
    /// Operating system and shell operations kept out of core.
    /// </summary>
    public interface IPlatformServices
    {
        /// <summary>
        /// Resolves a KnownFolder value to a path.
        /// </summary>
        string GetKnownFolderPath(KnownFolder knownFolder);

        /// <summary>
        /// Start and stop bracket the lifetime of the platform services.
        /// </summary>
        void StartPlatformServices();

        /// <summary>
        /// Stops the platform services.
        /// </summary>
        void StopPlatformServices();

        /// <summary>
        /// Prevent the system from going to sleep.
        /// Must be paired with RestoreSleep().
        /// </summary>
        void PreventSleep();

        /// <summary>
        /// Restore normal sleep behavior.
        /// </summary>
        void RestoreSleep();

        /// <summary>
        /// Per-user application data folder.
        /// </summary>
        string LocalDataFolder { get; }

        /// <summary>
        /// Folder where the SDK is installed.
        /// </summary>
        string SdkFolder { get; }

        /// <summary>
        /// Shows a message box by default before exiting.
        /// </summary>
        void ExitApplication(bool withMsgBox = true);

        /// <summary>
        /// Brings the main window to the front.
        /// </summary>
        void ActivateMainWindow();

        /// <summary>
        /// Asks the UI shell to navigate to a workspace by short name (e.g. "Import", "Settings").
        /// </summary>
        Task NavigateToWorkspace(string workspaceName);

        /// <summary>
        /// Restart the existing application.
        /// </summary>
        void RestartSelf();

        /// <summary>
        /// Whether the main window is the active window.
        /// </summary>
        bool IsMainApplicationWindowActivated();

        /// <summary>
        /// Starts an external process with arguments.
        /// </summary>
        void StartExternalProcess(string processName, string args);

        /// <summary>
        /// Opens the file manager with the given file selected.
        /// </summary>
        void LaunchFileExplorerWithFile(string fileName);

        /// <summary>
        /// Opens the file manager at the given folder.
        /// </summary>
        void LaunchFileExplorerWithFolder(string folderName);

        /// <summary>
        /// Opens a URL in the default handler.
        /// </summary>
        void LaunchExternalUrl(string url);

        /// <summary>
        /// Version of the running application.
        /// </summary>
        System.Version GetApplicationVersion();

        /// <summary>
        /// Build number of the running application.
        /// </summary>
        int GetApplicationBuildNumber();

        /// <summary>
        /// The flag records that the app has been installed.
        /// </summary>
        bool AppInstalledFlagExists();

        /// <summary>
        /// Sets that flag.
        /// </summary>
        void SetAppInstalledFlag();

        /// <summary>
        /// Display name of the operating system.
        /// </summary>
        string GetOSFriendlyName();

        /// <summary>
        /// Lists the application's data files.
        /// </summary>
        List<string> GetDataFilesList();

        /// <summary>
        /// Character encoding of the shell.
        /// </summary>
        Encoding GetShellCharacterEncoding();

        /// <summary>
        /// Text currently on the clipboard.
        /// </summary>
        string GetClipboardText();

        /// <summary>
        /// Theme preferred by the system.
        /// </summary>
        AppTheme GetPreferredAppThemeMode();

        /// <summary>
        /// Applies the system-preferred theme.
        /// </summary>
        void ApplyPreferredThemeMode();
    }
}
