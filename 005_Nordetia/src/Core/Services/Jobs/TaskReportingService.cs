using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Nordetia.Core.Services.Jobs
{
    ///<inherit />
    public class TaskReportingService : ServiceBase, ITaskReportingService
    {
        /// <summary>
        /// Synchronize use of the task store
        /// </summary>
        private object syncRoot = new object();

        /// <summary>
        /// A store of the running tasks and their last reported event, keyed by task ID.
        /// </summary>
        private Dictionary<int, TaskReportEventArgs> tasks = new Dictionary<int, TaskReportEventArgs>();

        /// <summary>
        /// The task report received event
        /// </summary>
        public event EventHandler<TaskReportEventArgs> TaskReportReceived;

        /// <summary>
        /// The last notification sent for the currently reporting service
        /// </summary>
        /// <returns>
        /// The last notification sent for the currently reporting service, may return null if no tasks have been reports
        /// </returns>
        public TaskReportEventArgs GetLastRecordedEvent()
        {
            int taskId;

            // The lookup and the read are under one lock so the newest task cannot be removed
            // between them.
            lock (syncRoot)
            {
                taskId = LastTaskId();

                if (tasks.ContainsKey(taskId))
                {
                    // May still return null when the newest task has an id but has not reported
                    // yet.
                    return tasks[taskId];
                }

                return null;
            }
        }

        /// <summary>
        /// Gets a unique ID for a new task. 
        /// </summary>
        /// <returns>
        /// A unique ID for the task that will start
        /// </returns>
        public int GetTaskId()
        {
            lock (syncRoot)
            {
                // Ids are one more than the highest live id, so after the newest task completes
                // its id is handed out again; ids are unique only among tasks currently stored.
                int taskId = LastTaskId() + 1;
                // A null entry reserves the id until the first report arrives.
                tasks.Add(taskId, null);
                return taskId;
            }
        }

        /// <summary>
        /// Handles the task completed event.
        /// </summary>
        /// <param name="id">The id.</param>
        public void TaskCompleted(int id)
        {
            TaskReportEventArgs args = null;

            lock (syncRoot)
            {
                // Completing an unknown id is ignored rather than treated as an error.
                if (tasks.ContainsKey(id))
                {
                    tasks.Remove(id);
                }

                int lastId = LastTaskId();

                // Zero means no tasks remain, and the event is then raised with null args;
                // otherwise it carries the newest task's last report, which can also be null.
                if (lastId > 0)
                {
                    args = tasks[lastId];
                }
            }

            // The event is raised outside the lock so handlers can call back into this service
            // without deadlocking.
            this.TaskReportReceived?.Invoke(this, args);
        }

        /// <summary>
        /// Reports the text message for the task with this id
        /// </summary>
        /// <param name="id">The id of the running task.</param>
        /// <param name="message">A text update for the task</param>
        public void ReportTextEvent(int id, string message, string category)
        {
            SendTaskProgressUpdate(id, new TaskReportEventArgs(message, category));
        }

        /// <summary>
        /// Sends a progress update for the ongoing process, if this is not the currently running process the update
        /// will be recorded but not reported via the TaskReportReceived event.
        /// </summary>
        /// <param name="id">The task's unique ID.</param>
        /// <param name="message">Updated task message</param>
        /// <param name="maxValue">The maximum value of the progress bar</param>
        /// <param name="currentValue">The current progress of this update</param>
        public void ReportOngoingEvent(int id, string message, int maxValue, int currentValue, string category)
        {
            TaskReportProgress progress = new TaskReportProgress(maxValue, currentValue);
            SendTaskProgressUpdate(id, new TaskReportEventArgs(message, true, progress, category));
        }

        /// <summary>
        /// Sends a progress update for the ongoing process, if this is not the currently running process the update
        /// will be recorded but not reported via the TaskReportReceived event.
        /// </summary>
        /// <param name="id">The task's unique ID.</param>
        /// <param name="message">Updated task message</param>
        public void ReportOngoingEvent(int id, string message, string category)
        {
            SendTaskProgressUpdate(id, new TaskReportEventArgs(message, true, category));
        }

        /// <summary>
        /// Sends a progress update.
        /// </summary>
        /// <param name="id">The task's unique ID.</param>
        /// <param name="args">The event data reporting the update.</param>
        /// <exception cref="System.InvalidOperationException">Thrown if the task id can not be reconciled with a known task.</exception>
        private void SendTaskProgressUpdate(int id, TaskReportEventArgs args)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug(StringTable.StringTable.GetResourceString(113230), id, args.Message, args.IsOngoing);

                if (args.Progress != null)
                {
                    Logger.Debug(StringTable.StringTable.GetResourceString(113316), args.Progress.Min, args.Progress.Max, args.Progress.Current);
                }
            }

            bool sendEvent = false;

            lock (syncRoot)
            {
                if (tasks.ContainsKey(id))
                {
                    // The first report for a task is stored as given.
                    if (tasks[id] == null)
                    {
                        tasks[id] = args;
                    }
                    else
                    {
                        // A later progress report keeps the start time and moving average from the
                        // previous progress so rate estimates carry across updates.
                        TaskReportProgress progress = tasks[id].Progress;
                        TaskReportProgress newProgress = args.Progress;

                        // A report without progress replaces the stored one and drops any earlier
                        // progress state.
                        if (newProgress != null)
                        {
                            newProgress = new TaskReportProgress(newProgress.Max, newProgress.Current, progress?.Started, progress?.MovingAverage);
                            args = new TaskReportEventArgs(args.Message, args.IsOngoing, newProgress, args.Category);
                        }

                        tasks[id] = args;
                    }
                }
                else
                {
                    // Reporting for an id never obtained from GetTaskId, or already completed,
                    // throws.
                    throw new InvalidOperationException(string.Format(StringTable.StringTable.GetResourceString(113416), id));
                }

                // Only the newest task's updates are raised; older tasks are recorded silently so
                // the display follows the most recent task.
                if (id == LastTaskId())
                {
                    sendEvent = true;
                }
            }

            if (sendEvent)
            {
                this.TaskReportReceived?.Invoke(this, args);
            }
        }

        /// <summary>
        /// Gets the latest task ID.
        /// </summary>
        /// <returns>
        /// The lastest task ID
        /// </returns>
        private int LastTaskId()
        {
            // The lock is re-entrant for the same thread, so callers already holding syncRoot can
            // use this.
            lock (syncRoot)
            {
                if (!this.tasks.Keys.Any())
                {
                    // Zero means no tasks, which is why the first id handed out is 1.
                    return 0;
                }

                return this.tasks.Keys.Max();
            }
        }
    }
}
