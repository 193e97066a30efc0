using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Nordetia.Core.Services.Platform
{
    /// <summary>
    /// Base class for Process monitors.
    /// </summary>
    public abstract class ProcessMonitor
    {
        protected static ILogger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set by Start from the process's main module. It keeps its previous value, null at first,
        /// if every attempt fails.
        /// </summary>
        public string VerIDSdkVersion;

        /// <summary>
        /// The instance of the process we are monitoring.
        /// </summary>
        private Process process;
        private string filePath;
        private string arguments;
        protected abstract Process FindOrCreateProcess(string serviceName);
        protected abstract void StartMonitoringInternal(Process process);
        protected abstract void StopMonitoringInternal(Process process);
        /// <summary>
        /// Guards the internal start and stop so each runs once per pair. It is read and written
        /// under syncLocker.
        /// </summary>
        protected bool IsMonitoringProcessLifeTime { get; set; }
        /// <summary>
        /// Shared with subclasses so their timer callbacks and the public start and stop calls do
        /// not interleave.
        /// </summary>
        protected object syncLocker = new object();

        public ProcessMonitor(string filePath, string arguments)
        {
            this.filePath = filePath;
            this.arguments = arguments;
        }

        /// <summary>
        /// Start the process. 
        /// </summary>
        public void Start()
        {
            logger.Debug("start() begin");
            process = FindOrCreateProcess(Path.GetFileNameWithoutExtension(filePath));
            // Up to 5 tries, with 200 ms before each and another 200 ms after a failure. A process
            // that never exposes its module costs about 2 seconds (5 × 400 ms), and Start still
            // returns normally.
            int maxAttempts = 5;

            int attempt = 1;
            do
            { 
                
                try
                {
                    // Pause for some time. Ideally the whole start should be wrapped in async call,
                    // but it's called from Platform specific initializeSdk.
                    Task.Delay(200).Wait(); 
                    // MainModule can throw while the process is still loading or after it has
                    // exited, hence the retries.
                    VerIDSdkVersion = process.MainModule.FileVersionInfo.FileVersion;
                    break;
                }
                catch (Exception)
                {
                    logger.Warn($"Unable to determine file version on attempt # {attempt}");
                    Thread.Sleep(200);
                }
                attempt++;
            } while (attempt <= maxAttempts);
        }

        /// <summary>
        /// Stop monitoring and stop the process;
        /// </summary>
        public void Stop()
        {
            logger.Debug("Stop() Begin");
            lock (syncLocker)
            {
                // With no process, Stop does nothing, so a second call has no effect.
                if (process != null)
                {
                    // Monitoring stops before the kill so a polling check cannot restart the
                    // process mid-shutdown.
                    StopMonitoring();

                    if (!process.HasExited)
                        process.Kill();

                    // Waits at most 10 seconds. The handle is disposed and cleared even if the
                    // process has not exited by then.
                    process.WaitForExit(10000);
                    process.Dispose();
                    process = null;
                }
            }
            logger.Debug("Stop() end");
        }

        public void StartMonitoring()
        {
            logger.Debug("StartMonitoring() Begin");

            lock (syncLocker)
            {
                if (IsMonitoringProcessLifeTime == false)
                { 

                    StartMonitoringInternal(process);
                    IsMonitoringProcessLifeTime = true;
                }
                else
                {
                    logger.Debug("StartMonitoring() is already monitoring. Nothing to do..");
                }
            }
            logger.Debug("StartMonitoring() end");
        }

        public void StopMonitoring()
        {
            logger.Debug("StopMonitoring() Begin");

            lock (syncLocker)
            {
                if (IsMonitoringProcessLifeTime)
                {

                    StopMonitoringInternal(process);
                    IsMonitoringProcessLifeTime = false;
                }
                else
                {
                    logger.Debug("StopMonitoring() was not monitoring. Nothing to do..");
                }
            }

            logger.Debug("StopMonitoring() End");
        }

        protected ProcessStartInfo CreateProcessStartInfo()
        {
            var startInfo = new ProcessStartInfo(this.filePath);
            // The argument string is passed through exactly as built, quoting included.
            startInfo.Arguments = this.arguments;

            // SDK is in Program Files folder, which is a read only. The SDK code qries write access to their working directory
            // this causes a SDK crash when it is run from the default CWD (C:\Windows\System32). To fix this we set CWD to where the
            // SDK exe's live so that it find's it's required read-write working directory
            startInfo.WorkingDirectory = Path.GetDirectoryName(this.filePath);

            return startInfo;
        }

        public static Process GetProcessHandle(string serviceName)
        {
            Process[] processes = Process.GetProcessesByName(serviceName);

            // Returns the first match when several processes share the name, and null when there
            // is none.
            if (processes != null && processes.Any())
                return processes[0];
            else
                return null;
        }
    }
}
