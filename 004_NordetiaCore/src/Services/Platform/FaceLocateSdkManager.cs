/*
 * Starts and supervises the two SDK helper executables, one for detection and one for recognition,
 * from the SDK folder. StartServices first ensures the SDK configuration, then builds escaped
 * command lines from the local data folder and the user config paths. It uses event-based monitors
 * when no detection process is running yet, and polling monitors when one exists or when setup
 * throws. The other methods dereference the monitor fields, so StartServices must run before any
 * of them.
 */
using NLog;
using System;
using System.IO;
using Nordetia.Core.Services.Sdk;
using System.Diagnostics;

namespace Nordetia.Core.Services.Platform
{
    public class FaceLocateSdkManager : ServiceBase, IFaceLocateSdkManager
    {
        /// <summary>
        /// Executable names inside the SDK folder; the monitors look up processes by this name
        /// without its extension.
        /// </summary>
        private const string FACE_RECOGNITION_SERVICE_NAME = "FacelocateRecognitionService";
        private const string FACE_DETECTION_SERVICE_NAME = "FacelocateDetectionService";
        private readonly IPlatformServices platformServices;
        private readonly ISdkConfigHandlerService sdkConfigHandlerService;
        private ProcessMonitor faceRecognitionProcessMonitor;
        private ProcessMonitor faceDetectionProcessMonitor;

        public FaceLocateSdkManager(IPlatformServices platformServices, ISdkConfigHandlerService sdkConfigHandlerService)
            : base("FaceLocateSdkManager")
        {
            this.platformServices = platformServices;
            this.sdkConfigHandlerService = sdkConfigHandlerService;
        }

        public void ShutdownServices()
        {
            Logger.Debug("ShutdownServices()");

            // Each Stop turns off monitoring, kills the process if it is still running and waits
            // up to 10 seconds for it to exit.
            faceRecognitionProcessMonitor.Stop();
            faceDetectionProcessMonitor.Stop();
        }

        public void StartServices()
        {
            Logger.Debug("StartServices()");

            var sdkPath = platformServices.SdkFolder;
            var logPath = platformServices.LocalDataFolder;

            // For example, C:\Data\A&B becomes C:/Data/A&&B; the same rewriting is applied to the
            // three config paths below.
            logPath = logPath.Replace("&", "&&");
            logPath = logPath.Replace('\\', '/');

            // Runs before the three config path properties are read.
            sdkConfigHandlerService.EnsureConfiguration();

            var userDetCvConfigPath = sdkConfigHandlerService.PathToUserDetCvConfig;
            userDetCvConfigPath = userDetCvConfigPath.Replace("&", "&&");
            userDetCvConfigPath = userDetCvConfigPath.Replace('\\', '/');

            var userLowLevelConfigPath = sdkConfigHandlerService.PathToUserLowLevelConfig;
            userLowLevelConfigPath = userLowLevelConfigPath.Replace("&", "&&");
            userLowLevelConfigPath = userLowLevelConfigPath.Replace('\\', '/');

            var userRecPcaConfigPath = sdkConfigHandlerService.PathToUserRecPcaConfig;
            userRecPcaConfigPath = userRecPcaConfigPath.Replace("&", "&&");
            userRecPcaConfigPath = userRecPcaConfigPath.Replace('\\', '/');

            // SDK passes the local machine licence condiments on init, and we have to additionaly
            // escape the '&'. by duplicating it. To avoid problems we convert all '\' to '/'
            var s3CachePath = $"{Path.Combine(logPath, "detcv-recpca.db")}";
            // Each value is written as an outer quoted string with escaped quotes inside, so after
            // standard command-line parsing the path keeps literal quotes. The log folder also
            // serves as the CA folder, the recognition folder and the parent of the cache
            // database.
            var argCommon = $"--log_dir \"\\\"{logPath}\\\"\" --ssl_cacert_dir \"\\\"{logPath}\\\"\" --s3_cache_path \"\\\"{s3CachePath}\\\"\" --recognition_directory \"\\\"{logPath}\\\"\"";
            // Recognition gets only its PCA config, while detection also gets the low-level
            // detection parameters file.
            var recPcaArgs = argCommon + " --config \"\\\"" + userRecPcaConfigPath + "\\\"\"";
            var detCvArgs = $"{argCommon} --config \"\\\"{userDetCvConfigPath}\\\"\" --detection_parameters_file \"\\\"{userLowLevelConfigPath}\\\"\"";

            Logger.Debug("DetCv Args: {0}", detCvArgs);
            Logger.Debug("RecPca Args: {0}", recPcaArgs);

            try
            {
                // Check if process already exist!
                if (ProcessMonitor.GetProcessHandle(FACE_DETECTION_SERVICE_NAME) == null)
                {
                    // Only the detection process is probed, and the result decides the monitor
                    // type for both services.
                    Logger.Debug("Starting Event Based monitor..");

                    faceDetectionProcessMonitor = new EventBasedProcessMonitor(Path.Combine(sdkPath, FACE_DETECTION_SERVICE_NAME),
                                                                               detCvArgs);
                    faceRecognitionProcessMonitor = new EventBasedProcessMonitor(Path.Combine(sdkPath, FACE_RECOGNITION_SERVICE_NAME),
                                                                                 recPcaArgs);
                }
                else
                {
                    // Polling monitors adopt the running process by name and relaunch it if a
                    // 15-second check finds it gone.
                    Logger.Debug("Process existed. Starting timer based monitor..");

                    faceDetectionProcessMonitor = new PollingProcessMonitor(Path.Combine(sdkPath, FACE_DETECTION_SERVICE_NAME),
                                                                            detCvArgs);
                    faceRecognitionProcessMonitor = new PollingProcessMonitor(Path.Combine(sdkPath, FACE_RECOGNITION_SERVICE_NAME),
                                                                              recPcaArgs);
                }

                // Detection starts before recognition. Each Start blocks while it reads the
                // executable version, retrying up to five times with short pauses.
                faceDetectionProcessMonitor.Start();
                faceRecognitionProcessMonitor.Start();
            }
            catch (Exception ex)
            {
                // Any failure while creating or starting the monitors replaces both with polling
                // monitors and starts them again. An exception in this fallback propagates to the
                // caller.
                Logger.Error(ex, "Error starting process monitors..");
                faceDetectionProcessMonitor = new PollingProcessMonitor(Path.Combine(sdkPath, FACE_DETECTION_SERVICE_NAME),
                                                                            detCvArgs);
                faceRecognitionProcessMonitor = new PollingProcessMonitor(Path.Combine(sdkPath, FACE_RECOGNITION_SERVICE_NAME),
                                                                          recPcaArgs);
                faceDetectionProcessMonitor.Start();
                faceRecognitionProcessMonitor.Start();
            }


            Logger.Debug("StartServices() Completed");
        }

        public string GetSdkVersion()
        {
            // Read from the recognition process's main module during Start; it stays null if every
            // attempt failed.
            return faceRecognitionProcessMonitor.VerIDSdkVersion;
        }

        public void StartMonitoringServices()
        {
            Logger.Debug("StartMonitoringServices() Begin");
            // Calling this twice is harmless, because ProcessMonitor ignores StartMonitoring while
            // it is already monitoring.
            faceDetectionProcessMonitor.StartMonitoring();
            faceRecognitionProcessMonitor.StartMonitoring();
        }

        public void StopMonitoringServices()
        {
            Logger.Debug("StopMonitoringServices() Begin");
            faceDetectionProcessMonitor.StopMonitoring();
            faceRecognitionProcessMonitor.StopMonitoring();
        }
    }
}
