/*
 * Supervises an SDK process by polling: while monitoring is on, every 15 seconds it looks the
 * process up by name and restarts it if none is found. FindOrCreateProcess reuses a running
 * process with that name or launches one using the base class's start info.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Nordetia.Core.Services.Platform
{
    public class PollingProcessMonitor : ProcessMonitor
    {
        private Timer timer;
        private string serviceName;

        public PollingProcessMonitor(string filePath, string arguments)
            : base(filePath, arguments)
        {
            // Set timer
            this.timer = new Timer(15000);
            // The timer is created disabled and only StartMonitoringInternal enables it, so no
            // checks run before StartMonitoring.
            this.timer.Enabled = false;
            this.timer.Elapsed += Timer_Elapsed;
            // Lookup by process name needs the file name without extension.
            this.serviceName = Path.GetFileNameWithoutExtension(filePath);
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stop, StartMonitoring and StopMonitoring take this same lock, which is re-entrant on
            // the same thread, so the restart sequence cannot interleave with other calls to them.
            lock (syncLocker)
            {
                // Check whether the process has exited.
                var existingProcess = ProcessMonitor.GetProcessHandle(this.serviceName);

                // If the process the handle is null restart/start the process
                if (existingProcess == null)
                {
                    try
                    {
                        // Stop monitoring first to prevent Dupliacte checks
                        Stop();
                        // Stop disables the timer and releases the process, Start attaches to or
                        // launches the process again, and StartMonitoring re-enables the timer.
                        Start();
                        StartMonitoring();
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Unable to restart the process!!");
                        // The error is logged and then rethrown out of the Elapsed handler.
                        throw;
                    }
                }
            }
        }

        protected override Process FindOrCreateProcess(string serviceName)
        { 
            logger.Debug("FindOrCreateProcess({0})", serviceName);
             
            var process = ProcessMonitor.GetProcessHandle(serviceName);
            // A matching process that this monitor did not launch is adopted, and a later Stop
            // will kill it.
            if (process != null)
            {
                logger.Info("Service {0} was already started. Id: {1}", serviceName, process.Id);
                return process;
            }
            else
            {
                logger.Debug("Starting new process for {0}", serviceName);
                process = new Process();
                process.StartInfo = CreateProcessStartInfo();

                process.Start();
            
                return process;
            }
        }

        protected override void StartMonitoringInternal(Process process)
        {
            this.timer.Enabled = true;
        }

        protected override void StopMonitoringInternal(Process process)
        {            
            this.timer.Enabled = false;
        }
    }
}
