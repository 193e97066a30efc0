/*
 * Gives the tray application its Windows-specific services: data and SDK folder paths, process,
 * URL and Explorer launching, registry-backed flags and theme choice, OS and version queries,
 * sleep control, shell encoding and clipboard access. The constructor stores the named-pipe
 * server, registers code-page encodings and creates the per-user data folder, which several
 * members build paths on. StartPlatformServices and StopPlatformServices then start and stop that
 * pipe server. Registry access and navigation go through services resolved from the MvvmCross
 * container at call time, and the static theme members share _currentThemeMode across all
 * instances.
 */
using Nordetia.Core;
using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.Win32;
using MvvmCross;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Threading.Tasks;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Platform;
using Nordetia.Windows.Tray.Ipc;
using Nordetia.ViewModels;
using Application = System.Windows.Application;

namespace Nordetia.Windows.Tray.Services
{
    public class PlatformServices : ServiceBase, IPlatformServices
    {
        /// <summary>
        /// Cache for UniqueApplicationName, filled on first read and shared by every instance; the
        /// constructor's data-folder path depends on it.
        /// </summary>
        private static string _uniqueApplicationName = null;
        /// <summary>
        /// Theme last applied by SetPreferredAppThemeMode; it starts as Light, so a stored value
        /// equal to "Light" applies nothing on the first call.
        /// </summary>
        private static AppTheme _currentThemeMode = AppTheme.Light;
        /// <summary>
        /// Filled once by GetShellCharacterEncoding and reused on every later call.
        /// </summary>
        private Encoding _shellEncoding;
        private IPipeServer _pipeServer;
#pragma warning disable CS0109 // Member does not hide an accessible member; new keyword is required
        /// <summary>
        /// The new modifier has nothing to hide, hence the suppressed CS0109 warning; the resource
        /// lookup runs only while the cache is still null.
        /// </summary>
        public new static string UniqueApplicationName
#pragma warning restore CS0109 // Member does not hide an accessible member; new keyword is required
        {
            get
            {
                if (_uniqueApplicationName == null)
                {
                    _uniqueApplicationName = ResClient.GetResourceString("APP_UNIQUE_APPLICATION_NAME");
                }
                return _uniqueApplicationName;
            }
        }
        public string SdkFolder
        {
            get
            {
                // Recomputed on every read from the entry assembly's directory; the folder itself
                // is not created here.
                return Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), ResClient.GetResourceString("FOLDER_SDK"));

            }
        }

        private string _localDataFolder;

        /// <summary>
        /// Stores the pipe server without starting it; StartPlatformServices does that.
        /// </summary>
        public PlatformServices(IPipeServer pipeServer) : base(nameof(PlatformServices))
        {
            _pipeServer = pipeServer;
            // PlatformMaps builds its code-page encodings on first use; on .NET they need the
            // code-pages provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // The per-user data folder (catalogue, licence, logs of the SDK) is named after the
            // application and created on first start.
            _localDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), UniqueApplicationName);
            // CreateDirectory does nothing when the folder already exists, so later starts reuse
            // it.
            Directory.CreateDirectory(_localDataFolder);
        }

        public string LocalDataFolder
        {
            get
            {
                return _localDataFolder;
            }
        }


        #region Public Methods

        public void StartPlatformServices()
        {
            Logger.Debug(ResClient.GetResourceString("STARTUP_STARTING_SERVICE_DEBUG_MSG"));
            // The pipe server starts before the component unlock, so it keeps running even when
            // the unlock fails and the method returns early.
            _pipeServer.Start();
            using (Chilkat.Xmp xmp = new Chilkat.Xmp())
            {
                // On a false result the warning is logged and the method returns without setting
                // UncommonOptions; no exception is raised.
                bool success = xmp.UnlockComponent(ResClient.GetResourceString("CHILKAT_REGISTRATION"));
                if (success != true)
                {
                    Logger.Warn(ResClient.GetResourceString("CHILKAT_ACTIVATION_FAILED_TEXT"));
                    return;
                }
                xmp.UncommonOptions = ResClient.GetResourceString("CHILKAT_LINE_1");
            }
        }

        public void StopPlatformServices()
        {
            Logger.Debug(ResClient.GetResourceString("STARTUP_STOPPING_SERVICES_DEBUG_MSG"));
            // Only the pipe server is stopped here.
            _pipeServer.Stop();
        }

        public void ExitApplication(bool withMsgBox = true)
        {
            Logger.Debug($"Exiting application WithMsgBox={withMsgBox}");
            ((App) Application.Current).ExitApplication(withMsgBox);
        }

        public void RestartSelf()
        {
            // Launches a hidden cmd.exe that runs the entry assembly again with --wait and this
            // process's id, e.g. for id 4242 the arguments end in --wait 4242.
            Process.Start(new ProcessStartInfo()
            {
                Arguments = $" /C \"{Assembly.GetEntryAssembly().Location}\" --wait {Process.GetCurrentProcess().Id}",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                FileName = "cmd.exe"
            });
            // The child is spawned before exiting, and the exit skips the message box so the
            // restart needs no user input.
            ExitApplication(false);
        }

        public void ActivateMainWindow()
        {
            ((App) Application.Current).ActivateMainWindow();
        }

        public void StartExternalProcess(string processName, string args)
        {
            // UseShellExecute lets the shell resolve processName, so documents and registered
            // commands open too; .NET defaults it to false.
            Process.Start(new ProcessStartInfo(processName, args) { UseShellExecute = true });
        }

        public void LaunchFileExplorerWithFile(string filePath)
        {
            // Missing files are ignored silently: no process starts and nothing is logged.
            if (!File.Exists(filePath))
                return;
            // The /select, switch opens the containing folder with the file highlighted; the
            // quotes keep paths with spaces as one argument.
            var fileArg = $"/select,\"{IOUtilities.NormalizePath(filePath)}\"";
            Logger.Debug($"Launching Windows Explorer for selected file: {filePath} with argument: {fileArg}");
            Process.Start(ResClient.GetResourceString("FILE_EXPLORER_PROCESS_NAME"), fileArg);
        }

        public void LaunchFileExplorerWithFolder(string folderName)
        {
            // Same silent return as for files when the folder doesn't exist.
            if (!Directory.Exists(folderName))
                return;
            var folderArg = $"\"{IOUtilities.NormalizePath(folderName)}\"";
            Logger.Debug($"Launching Windows Explorer for selected folder: {folderName}");
            Process.Start(ResClient.GetResourceString("FILE_EXPLORER_PROCESS_NAME"), folderArg);
        }

        public void LaunchExternalUrl(string url)
        {
            // UseShellExecute hands the URL to its default handler; without it Process.Start would
            // treat the string as an executable name.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        public string GetKnownFolderPath(KnownFolder knownFolder)
        {
            // Downloads, which Environment.SpecialFolder lacks, and Desktop come from the shell
            // known-folder API; MyPictures uses Environment, and any other value falls through to
            // null.
            switch (knownFolder)
            {
                case KnownFolder.Downloads:
                {
                    return Microsoft.WindowsAPICodePack.Shell.KnownFolders.Downloads.Path;
                }
                case KnownFolder.Desktop:
                {
                    return Microsoft.WindowsAPICodePack.Shell.KnownFolders.Desktop.Path;
                }
                case KnownFolder.MyPictures:
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                }
            }
            return null;
        }

        public System.Version GetApplicationVersion()
        {
            // This is the entry assembly's assembly version, not its file version.
            return System.Reflection.Assembly.GetEntryAssembly().GetName().Version;
        }
        public int GetApplicationBuildNumber()
        {
            // Reads BuildNumberAttribute from the entry assembly, ignoring inherited ones; no
            // attribute yields 0, several yield the first one's value.
            var attrs = System.Reflection.Assembly.GetEntryAssembly().GetCustomAttributes(typeof(BuildNumberAttribute), false).Cast<BuildNumberAttribute>();
            if (attrs == null || attrs.Any() == false)
            {
                return 0;
            }
            return attrs.First().BuildNumber;
        }
        public bool AppInstalledFlagExists()
        {
            // Only the key's existence is tested, so the value SetAppInstalledFlag writes does not
            // affect the result.
            return Mvx.IoCProvider.Resolve<IPlatformRegistryService>().KeyExists(RegistryLocation.CurrentUser, ResClient.GetResourceString("APP_INSTALLED"));
        }
        public void SetAppInstalledFlag()
        {
            Mvx.IoCProvider.Resolve<IPlatformRegistryService>().WriteString(RegistryLocation.CurrentUser, ResClient.GetResourceString("APP_INSTALLED"), ResClient.GetResourceString("NO"));
        }
        public string GetOSFriendlyName()
        {
            string ProductName = String.Empty;
            try
            {
                // If the subkey is missing, OpenSubKey returns null and GetValue throws; the catch
                // turns that, and a non-string value failing the cast, into an empty string.
                using (RegistryKey reg = Registry.LocalMachine.OpenSubKey(ResClient.GetResourceString("WINDOWS_VERSION_SUBKEY")))
                {
                    // A missing value yields the PROD_NAME_UNKNOWN resource text rather than an
                    // empty string.
                    ProductName = (string)reg.GetValue(ResClient.GetResourceString("REG_PRODUCT_NAME_KEY"), ResClient.GetResourceString("PROD_NAME_UNKNOWN"));
                }
            }
            catch
            {
                return string.Empty;
            }
            return ProductName;
        }
        public bool IsMainApplicationWindowActivated()
        {
            return ((App) Application.Current).IsMainWindowActivated();
        }

        public List<string> GetDataFilesList()
        {
            // Lists the two data stores and their side files (-wal, -shm and -journal), plus
            // at most one backup; nothing is deleted here.
            List<string> dataFiles = new List<string>()
            {
                Path.Combine(_localDataFolder, ResClient.GetResourceString("CORE_DATA_FILE_NAME")),
                Path.Combine(_localDataFolder, ResClient.GetResourceString("TRAY_DATA_FILE_NAME")),
                Path.Combine(_localDataFolder, $"{ResClient.GetResourceString("TRAY_DATA_FILE_NAME")}-journal"),
                Path.Combine(_localDataFolder, $"{ResClient.GetResourceString("TRAY_DATA_FILE_NAME")}-shm"),
                Path.Combine(_localDataFolder, $"{ResClient.GetResourceString("TRAY_DATA_FILE_NAME")}-wal"),
                Path.Combine(_localDataFolder, $"{ResClient.GetResourceString("CORE_DATA_FILE_NAME")}-shm"),
                Path.Combine(_localDataFolder, $"{ResClient.GetResourceString("CORE_DATA_FILE_NAME")}-wal"),
                Path.Combine(_localDataFolder, $"{ResClient.GetResourceString("CORE_DATA_FILE_NAME")}-journal")
            };
            foreach (var filename in Directory.GetFiles(_localDataFolder, ResClient.GetResourceString("FILE_PATTERN_BACKUP")))
            {
                if (Path.GetFileName(filename).EndsWith(ResClient.GetResourceString("FILE_SUFFIX_BACKUP")))
                {
                    dataFiles.Add(filename);
                    break;
                }
            }
            return dataFiles;
        }

        public void PreventSleep()
        {
            NativeMethods.SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_DISPLAY_REQUIRED | EXECUTION_STATE.ES_SYSTEM_REQUIRED);
        }
        public void RestoreSleep()
        {
            NativeMethods.SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS);
        }
        public Encoding GetShellCharacterEncoding()
        {
            if (_shellEncoding == null)
            {
                bool success = false;
                // The WMI query text comes from resources; each returned object's Description is
                // looked up in ShellCodePageToEncodingMap.
                var ManagementObjects = new ManagementObjectSearcher(ResClient.GetResourceString("QUERY_FOR_COMMAND_INTERPRETER_CODE_PAGE"));
                foreach (var managementObject in ManagementObjects.Get())
                {
                    var codePage = managementObject["Description"].ToString();
                    // The loop doesn't break, so when several objects match, the last match wins.
                    if (PlatformMaps.ShellCodePageToEncodingMap.TryGetValue(codePage, out Encoding enc))
                    {
                        success = true;
                        _shellEncoding = enc;
                    }
                }
                if (!success)
                {
                    // Fallback when the query returned nothing or no code page matched;
                    // GetEncoding(1252) also relies on the provider registered in the constructor.
                    _shellEncoding = Encoding.GetEncoding(1252);
                }
            }
            return _shellEncoding;
        }
        public static void ChangeTheme(string selectedThemeMode)
        {
            // The indices 1, 6 and 14 assume a fixed order of the application's merged
            // dictionaries; reordering them swaps the wrong dictionaries, and fewer than 15
            // throws. Each URI is resource prefix, then the mode name, then a suffix.
            Application.Current.Resources.MergedDictionaries[1].Source = new Uri(ResClient.GetResourceString("THEMES_PREFIX") + selectedThemeMode + ResClient.GetResourceString("THEMES_SUFFIX"), UriKind.Relative);
            Application.Current.Resources.MergedDictionaries[6].Source = new Uri(ResClient.GetResourceString("THEMES_PREFIX") + selectedThemeMode + ResClient.GetResourceString("THEMES_SUFFIX_HAMBURGER"), UriKind.Relative);
            Application.Current.Resources.MergedDictionaries[14].Source = new Uri(ResClient.GetResourceString("LIGHT_COLORS_THEMES_PREFIX") + selectedThemeMode + ResClient.GetResourceString("THEMES_SUFFIX"), UriKind.Relative);
        }
        public static void SetPreferredAppThemeMode()
        {
            var registryService = Mvx.IoCProvider.Resolve<IPlatformRegistryService>();
            string selectedThemeMode = registryService.ReadString(RegistryLocation.CurrentUser, ResClient.GetResourceString("SELECTED_THEME_MODE"));
            // Example: with nothing stored, null differs from "Light", so Light is applied and
            // "Light" written back; text equal to DARK_THEME_MODE applies Dark and stores "Dark";
            // any other text becomes Light.
            if (selectedThemeMode != _currentThemeMode.ToString())
            {
                _currentThemeMode = (selectedThemeMode == ResClient.GetResourceString("DARK_THEME_MODE") ? AppTheme.Dark : AppTheme.Light);
                // The enum name, not the raw registry text, is applied and stored, so the next
                // call compares equal and skips reloading the dictionaries.
                selectedThemeMode = _currentThemeMode.ToString();
                ChangeTheme(selectedThemeMode);
                registryService.WriteString(RegistryLocation.CurrentUser, ResClient.GetResourceString("SELECTED_THEME_MODE"), selectedThemeMode);
            }
        }
        public void ApplyPreferredThemeMode()
        {
            SetPreferredAppThemeMode();
        }
        public AppTheme GetPreferredAppThemeMode()
        {
            // Reads the registry only and leaves _currentThemeMode untouched, so the result can
            // differ from the applied theme until ApplyPreferredThemeMode runs.
            var registryService = Mvx.IoCProvider.Resolve<IPlatformRegistryService>();
            string selectedThemeMode = registryService.ReadString(RegistryLocation.CurrentUser, ResClient.GetResourceString("SELECTED_THEME_MODE"));
            if (selectedThemeMode == ResClient.GetResourceString("DARK_THEME_MODE"))
            {
                return AppTheme.Dark;
            }
            return AppTheme.Light;
        }

        public string GetClipboardText()
        {
            // WPF clipboard calls need an STA thread; without text an empty string, never null, is
            // returned.
            return Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty;
        }

        public Task NavigateToWorkspace(string workspaceName)
        {
            string settingsWorkspaceName = ResClient.GetResourceString("SETTINGS_WORKSPACE_NAME");

            // Any other name, null included, throws synchronously from this call rather than as a
            // faulted Task, because the method is not async.
            if (workspaceName != settingsWorkspaceName)
            {
                throw new InvalidOperationException(ResClient.GetResourceString("ONLY_SETTINGS_WORKSPACE_CAN_BE_NAVIGATED_TO_ERROR_TEXT"));
            }

            // Navigates to SettingsViewModel with no parameter and returns the navigation
            // service's Task unchanged.
            return Mvx.IoCProvider.Resolve<INordetiaNavigationService>().NavigateToWorkspace(typeof(SettingsViewModel), null);
        }

        #endregion
    }
}
