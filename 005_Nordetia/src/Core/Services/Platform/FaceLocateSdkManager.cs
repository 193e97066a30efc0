/*
 * Launches and supervises the face-location SDK's service manager and licensing service processes
 * through two process monitors. StartServices builds argument strings from the SDK folder, the
 * local data folder and the user raw config path. It then picks event-based or polling monitors,
 * depending on whether licensing_platform_service.exe already has a running process, and falls
 * back to polling if setup throws. The other methods all use the monitors that StartServices
 * stores in fields, so StartServices must run first.
 */
using AppLayer.CrossCutting.Constants;
using System.IO;
using Newtonsoft.Json.Linq;
using AppLayer.NordetiaTray.Services.Platform.Impl;
using AppLayer.CrossCutting.Helpers;
using System;
using Nordetia.Sdk.Interop.FaceLocateSdk;
using Nordetia.Lib.Common.Telemetry;
using Nordetia.Core.Services.Sdk;

namespace Nordetia.Core.Services.Platform
{
    public class FaceLocateSdkManager : ServiceBase, IFaceLocateSdkManager
    {
        #region Fields

        private readonly IPlatformServices _platformServices;
        private readonly ISdkConfigHandlerService _sdkConfigHandlerService;

        /// <summary>
        /// Both monitors are null until StartServices assigns them, and they are always replaced
        /// together, so they share one monitoring kind.
        /// </summary>
        private ProcessMonitor _findFace5Monitor;
        private ProcessMonitor _licensingSdkMonitor;

        #endregion

        #region Methods

        /// <summary>
        /// Shuts services down before the main application terminates
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ShutdownServices()
        {
            Logger.Debug("");
            // If StartServices has not run, these fields are null and the calls throw a
            // NullReferenceException.
            _findFace5Monitor.Stop();
            _licensingSdkMonitor.Stop();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void StartServices()
        {
            Logger.Debug("");
            string sdkPath = _platformServices.SdkFolder;
            string appDataFolder = _platformServices.LocalDataFolder;
            /* First replacing double backslash( '\\' ) with single ones and then
            replacing backslash with forward slash because ServiceManager.exe
            doesn't accept path with backslash */
            appDataFolder = appDataFolder.Replace(@"\", @"/");
            appDataFolder = appDataFolder.Replace('\\', '/');

            // The config file is ensured before its path is read, so the updater argument points
            // at a file that exists.
            _sdkConfigHandlerService.EnsureConfiguration();
            var pathToConfig = _sdkConfigHandlerService.PathToUserRawConfig;
            pathToConfig = pathToConfig.Replace(@"\", @"/");
            pathToConfig = pathToConfig.Replace('\\', '/');

            // For example, with sdkPath "C:/sdk" and data folder "C:/data", this gives /c
            // "C:/sdk/findface5/service_manager.exe" "C:/data".
            string findface5Args = $"/c \"{sdkPath}/findface5/service_manager.exe\" \"{appDataFolder}\"";
            // The licensing arguments repeat the findface5 segment and then add /c segments for
            // the licensing service, the settings server and the user raw updater, which receives
            // the config path.
            string licensingSdkArgs =
                findface5Args +
                $" /c \"{Path.Combine(sdkPath, "licensing_sdk", "bin", "licensing_platform_service.exe")}\" \"{appDataFolder}\"" +
                $" /c \"{sdkPath}/licensing_sdk/bin/settings_server.exe\"" +
                $" /c \"{appDataFolder}/bin/user_raw_updater.exe\" \"{pathToConfig}\"";

            Logger.Debug("userraw args:", licensingSdkArgs);
            Logger.Debug("findface5  and licensingsdk common args", findface5Args);
            try
            {
                // A non-null handle means a licensing_platform_service.exe process exists. In that
                // case polling monitors are used, and otherwise event-based ones.
                var isLicensingMonitorRunning = ProcessMonitor.GetProcessHandle("licensing_platform_service.exe") != null;
                if (!isLicensingMonitorRunning)
                {
                    Logger.Debug("Licensing process monitor is not running");
                    _findFace5Monitor = new EventBasedProcessMonitor(Path.Combine(sdkPath, "findface5", "service_manager.exe"), findface5Args);
                    _licensingSdkMonitor = new EventBasedProcessMonitor(
                            Path.Combine(sdkPath, "licensing_sdk", "bin", "licensing_platform_service.exe"), licensingSdkArgs);
                }
                else
                {
                    Logger.Debug("Licensing process monitor is already running");
                    _findFace5Monitor = new PollingProcessMonitor(Path.Combine(sdkPath, "findface5", "service_manager.exe"), findface5Args);
                    _licensingSdkMonitor = new PollingProcessMonitor(
                            Path.Combine(sdkPath, "licensing_sdk", "bin", "licensing_platform_service.exe"), licensingSdkArgs);
                }

                // The findface5 monitor starts before the licensing monitor.
                _findFace5Monitor.Start();
                _licensingSdkMonitor.Start();
            }
            catch(Exception e)
            {
                // Any exception while building or starting either monitor replaces both with
                // polling monitors. An exception thrown by this fallback is not caught here and
                // reaches the caller.
                Logger.Error(e, "Failed to initialize event based monitoring, defaulting back to polling based monitoring");
                _findFace5Monitor = new PollingProcessMonitor(Path.Combine(sdkPath, "findface5", "service_manager.exe"), findface5Args);
                _licensingSdkMonitor = new PollingProcessMonitor(
                        Path.Combine(sdkPath, "licensing_sdk", "bin", "licensing_platform_service.exe"), licensingSdkArgs);
                _findFace5Monitor.Start();
                _licensingSdkMonitor.Start();
            }
            Logger.Debug("services started");
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string GetSdkVersion()
        {
            // The version comes from the findface5 monitor only, so it is available only after
            // StartServices.
            var version = _findFace5Monitor.VerIDSdkVersion;
            return version;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void StartMonitoringServices()
        {
            Logger.Debug("Starting monitoring for findface and licensing services");
            // Monitoring starts and stops with the licensing monitor first, the reverse of the
            // start order in StartServices.
            _licensingSdkMonitor.StartMonitoring();
            _findFace5Monitor.StartMonitoring();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void StopMonitoringServices()
        {
            Logger.Debug("Stopping monitoring for findface and licensing services");
            _licensingSdkMonitor.StopMonitoring();
            _findFace5Monitor.StopMonitoring();
        }

        #endregion
    }
}
