/*
 * Gathers operating-system services behind one interface: known folder paths, data and SDK
 * folders, sleep control, window activation and workspace navigation, launching processes,
 * explorer and URLs, version and install-flag queries, and theme handling with the
 * Xamarin.Essentials AppTheme type.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace Nordetia.Core.Services.Platform
{
    /// <summary>
    /// Folders that GetKnownFolderPath can resolve.
    /// </summary>
    public enum KnownFolder
    {
        Downloads,
        Desktop,
        MyPictures
    }

    public interface IPlatformServices
    {
        string GetKnownFolderPath(KnownFolder knownFolder);
        void StartPlatformServices();
        void StopPlatformServices();
        void PreventSleep();
        void RestoreSleep();
        string LocalDataFolder { get; }
        string SdkFolder { get; }

        /// <summary>
        /// Omitting the argument exits with withMsgBox set to true.
        /// </summary>
        void ExitApplication(bool withMsgBox = true);
        void ActivateMainWindow();
        Task NavigateToWorkspace(string workspaceName);
        void RestartSelf();
        bool IsMainApplicationWindowActivated();
        void StartExternalProcess(string processName, string args);
        void LaunchFileExplorerWithFile(string fileName);
        void LaunchFileExplorerWithFolder(string folderName);
        void LaunchExternalUrl(string url);
        Version GetApplicationVersion();
        int GetApplicationBuildNumber();
        bool AppInstalledFlagExists();
        void SetAppInstalledFlag();
        string GetOSFriendlyName();
        List<string> GetDataFilesList();
        Encoding GetShellCharacterEncoding();        
        /// <summary>
        /// Returns the preferred theme; ApplyPreferredThemeMode is the separate call that applies
        /// it.
        /// </summary>
        AppTheme GetPreferredAppThemeMode();
        void ApplyPreferredThemeMode();
    }
}
