namespace Nordetia.Core.Services.Platform
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using NLog;
    using Nordetia.Core.Services.Platform;

    /// <summary>
    /// This abstract class defines methods that can be used to manage the VerID process.
    /// </summary>
    public abstract class ProcessMonitor
    {
        /// <summary>
        /// Shared by all monitors because it is static; messages come from this class's logger
        /// name.
        /// </summary>
        protected static ILogger logger = LogManager.GetCurrentClassLogger();
     
        /// <summary>
        /// Version of the VerID SDK.
        /// </summary>
        public string VerIDSdkVersion;

        /// <summary>
        /// Null until Start, and set back to null by Stop.
        /// </summary>
        private Process VerIDProcess = null;

        /// <summary>
        /// Full pathname to VerID service/process executable.
        /// </summary>
        private string verIDExecutableFilePath;

        /// <summary>
        /// Arguments passed to VerID process.
        /// </summary>
        private string processArguments; // NOTE: Do NOT change this to be readonly.
        
        /// <summary>
        /// Object used to ensure that multiple threads do not execute within monitor critical sections
        /// simultaneously.
        /// </summary>
        protected object syncLocker;

        /// <summary>
        /// Describes whether or not we are monitoring the life of the process.
        /// </summary>
        private bool isMonitoringProcessLifeTime = false;
        protected bool IsMonitoringProcessLifeTime
        {
            get { return this.isMonitoringProcessLifeTime; }
            set { this.isMonitoringProcessLifeTime = value; }
        }

        /// <summary>
        /// The file path supplies both the process name to search for and the working directory for
        /// a launch.
        /// </summary>
        public ProcessMonitor(string filePath, string arguments)
        {
            this.syncLocker = new object();
            this.verIDExecutableFilePath = filePath;
            this.processArguments = arguments;
        }

        /// <summary>
        /// Starts monitoring and maintaining the health of the VerID process.
        /// </summary>
        public void Start()
        {
            logger.Debug("-> ProcessMonitor::Start()");
            // Reuses a running instance with the same file name before launching a new one, so a
            // second copy is not started.
            VerIDProcess = FindOrCreateProcess(Path.GetFileNameWithoutExtension(this.verIDExecutableFilePath));

            // Five attempts, indexes one to five; a failed read of the main module waits 200 ms
            // before the next try.
            int count = 5;
            int index = 1;
            do
            {
                try
                {
                    // Succeeding does not end the loop, so all five attempts run and the last
                    // successful read wins.
                    VerIDSdkVersion = VerIDProcess.MainModule.FileVersionInfo.FileVersion;
                }
                catch(Exception e)
                {
                    logger.Warn(string.Format("  Failed to get VerID service version attempt #{0}", index));
                    System.Threading.Thread.Sleep(200); // Wait some time before making another attempt.
                }
            }
            while (++index <= count);
        }

        /// <summary>
        /// Stops the process.
        /// </summary>
        public void Stop()
        {
            logger.Debug("-> ProcessMonitor::Stop()");
            lock (this.syncLocker)
            {
                // Calling Stop twice, or before Start, does nothing here.
                if (VerIDProcess != null)
                {
                    // Monitoring is turned off before the kill so the exit is not seen as a crash
                    // and restarted.
                    StopMonitoring();

                    if (!VerIDProcess.HasExited)
                    {
                        // NOTE: The brute force killing of the process is not ideal, because it doesn't allow
                        //       the process to gracefully clean up after itself on the way down.
                        VerIDProcess.Kill();
                    }

                    // Reclaim the Process object and drop our reference, since we don't need it anymore.
                    VerIDProcess.WaitForExit(10000);
                    // If the process has not exited within ten seconds it is disposed anyway.
                    VerIDProcess.Dispose();
                    VerIDProcess = null;
                }
            }
            logger.Debug("<-ProcessMonitor::Stop()");
        }

        /// <summary>
        /// Monitors the health of the VerID process.
        /// </summary>
        public void StartMonitoring()
        {
            logger.Debug("-> ProcessMonitor::StartMonitoring()");
            lock (this.syncLocker) // Monitor to the rescue again.
            {
                // Don't add more than one handler to this event!
                if (!IsMonitoringProcessLifeTime)
                {
                    // Receives the current process, which is null if Start has not run.
                    StartMonitoringInternal(VerIDProcess);
                    IsMonitoringProcessLifeTime = true;
                }
                else
                {
                    logger.Debug("  Already monitoring process.");
                }
            }
            logger.Debug("<- ProcessMonitor::StartMonitoring()");
        }

        /// <summary>
        /// Stops monitoring the VerID process.
        /// </summary>
        public void StopMonitoring()
        {
            logger.Debug("-> ProcessMonitor::StopMonitoring()");
            lock (this.syncLocker) // Monitor to the rescue again.
            {
                // Remove our event handler so that no one is messing with
                // anything if we're not interested.
                if (IsMonitoringProcessLifeTime)
                {
                    // The flag stays true if StopMonitoringInternal throws, so a later
                    // StopMonitoring tries again.
                    StopMonitoringInternal(VerIDProcess);
                    IsMonitoringProcessLifeTime = false;
                }
                else
                {
                    logger.Debug("  Not monitoring process.");
                }
            }
            logger.Debug("<- ProcessMonitor::StopMonitoring()");
        }

        /// <summary>
        /// Must return a started process, because Start reads its main module at once.
        /// </summary>
        protected abstract Process FindOrCreateProcess(string serviceName);

        protected abstract void StartMonitoringInternal(Process process);

        protected abstract void StopMonitoringInternal(Process process);
        

        protected ProcessStartInfo CreateProcessStartInfo()
        {
            ProcessStartInfo processInfo = new ProcessStartInfo(this.verIDExecutableFilePath)
                                           {
                                               Arguments = this.processArguments,
                                               WorkingDirectory = Path.GetDirectoryName(this.verIDExecutableFilePath)
                                           };
            return processInfo;
        }

        /// <summary>
        /// With several instances running, only the first one in the array is returned; an empty
        /// array gives null.
        /// </summary>
        public static Process GetProcessHandle(string serviceName)
        {
            // Find all running instances of this process, if there are any.
            Process[] runningProcesses = Process.GetProcessesByName(serviceName);
            if (runningProcesses != null && runningProcesses.Any())
            {
                // Return the first process in the array.
                return runningProcesses[0];
            }
            return null;
        }
    }
}
