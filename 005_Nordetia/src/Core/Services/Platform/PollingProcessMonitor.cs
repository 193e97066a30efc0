namespace Nordetia.Core.Services.Platform
{

    using System;
    using System.Diagnostics;
    using System.IO;
    using NLog;

    /// <summary>
    /// This implementation of ProcessMonitor checks whether or not the process is still
    /// running every 15 seconds.
    /// </summary>
    public class PollingProcessMonitor : ProcessMonitor
    {
        /// <summary>
        /// Timer callbacks run on thread-pool threads, so OnTimedEvent shares syncLocker with Stop
        /// and StartMonitoring.
        /// </summary>
        private System.Timers.Timer processLiveTimer;

        private string processFileName;
        
        public PollingProcessMonitor(string filePath, string arguments) : base(filePath, arguments)
        {
            this.processLiveTimer = new System.Timers.Timer(15000); // 15 seconds.
            // Stays off until StartMonitoring, so construction alone never restarts anything.
            this.processLiveTimer.Enabled = false;
            this.processLiveTimer.Elapsed += this.OnTimedEvent;

            // Process names are looked up without directory or extension, e.g. C:\x\svc.exe gives svc.
            this.processFileName = Path.GetFileNameWithoutExtension(filePath);
        }
        
        /// <summary>
        /// Verifies if the VerID.Core.Service has exited.  If it has, it re-starts it.
        /// </summary>
        private void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            lock (this.syncLocker)
            {
                // Any process with this name counts as alive, even one that is not the tracked
                // instance.
                Process service = GetProcessHandle(this.processFileName);
                if (service == null)
                {
                    try
                    {
                        // Stop, Start, then StartMonitoring: the lock is re-entrant, so these
                        // nested locks do not deadlock on the same thread.
                        Stop();
                        Start();
                        StartMonitoring();
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Failed to restart VerID Service");
                        // Exceptions thrown from a System.Timers.Timer handler are swallowed by
                        // the timer, so only the log entry records the failure.
                        throw;
                    }
                        
                }
            }
        }

        protected override Process FindOrCreateProcess(string serviceName)
        {
            logger.Debug("-> PollingProcessMonitor::FindOrCreateProcess(serviceName={0})", serviceName);

            // Assume that the process is already running and try to grab a handle for it.
            Process theVerIDProcess = GetProcessHandle(serviceName);
            if (theVerIDProcess != null)
            {
                logger.Info("  Located running {0} service with Id = {1}", serviceName, theVerIDProcess.Id);
                return theVerIDProcess;
            }
            
            logger.Debug("  Didn't find {0} running.  Attempting to launch a new instance.", serviceName);
            theVerIDProcess = new Process();
            theVerIDProcess.StartInfo = CreateProcessStartInfo();
            theVerIDProcess.Start();
            return theVerIDProcess;
        }

        protected override void StartMonitoringInternal(Process process)
        {
            this.processLiveTimer.Enabled = true;
        }

        protected override void StopMonitoringInternal(Process process)
        {
            this.processLiveTimer.Enabled = false;
        }
    }
}
