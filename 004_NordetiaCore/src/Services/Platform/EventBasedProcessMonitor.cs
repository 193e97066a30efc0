/*
 * Keeps an external process running by restarting it when it exits. FindOrCreateProcess reuses the
 * handle from GetProcessHandle when there is one, otherwise starts a new process. The monitoring
 * hooks attach and detach the Exited handler.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using NLog;

namespace Nordetia.Core.Services.Platform
{
  public class EventBasedProcessMonitor : ProcessMonitor
  {
    public EventBasedProcessMonitor(string filePath, string arguments) : base(filePath, arguments)
    {
    }

    protected override Process FindOrCreateProcess(string serviceName)
    {
      logger.Debug("FindOrCreateProcess({0})", serviceName);
      Process process = GetProcessHandle(serviceName);
      if (process != null)
      {
        logger.Info("Service {0} was already started. Id: {1}", serviceName, process.Id);
        // A reused handle needs EnableRaisingEvents set too, or Exited is never raised for it and
        // no restart follows.
        process.EnableRaisingEvents = true;
        return process;
      }
      logger.Debug("Starting new process for {0}", serviceName);
      process = new Process
      {
        EnableRaisingEvents = true,
        StartInfo = CreateProcessStartInfo()
      };
      process.Start();
      return process;
    }

    protected override void StartMonitoringInternal(Process process)
    {
      process.Exited += Process_Exited;
    }

    protected override void StopMonitoringInternal(Process process)
    {
      process.Exited -= Process_Exited;
    }

    private void Process_Exited(object sender, EventArgs e)
    {
      logger.Debug("Process_Exited!");
      // The restart runs on a thread-pool task so the Exited callback returns at once. It holds
      // syncLocker so Stop, Start and StartMonitoring run in that order without overlapping
      // another locked sequence.
      Task.Run(() =>
      {
        lock (syncLocker)
        {
          logger.Info("Restarting process!");
          Stop();
          Start();
          StartMonitoring();
        }
      });
    }
  }
}
