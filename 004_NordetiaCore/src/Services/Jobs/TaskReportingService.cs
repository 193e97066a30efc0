/*
 * Tracks reporting tasks by integer id and forwards their events to subscribers of
 * TaskReportReceived. A caller takes an id from GetTaskId, reports against it, and releases it
 * with TaskCompleted; each id maps to its latest event, or to null until the first report. Only
 * events of the highest live id reach subscribers, and completing a task re-raises the event of
 * the task that becomes highest. All access to the map happens under one lock, and the event is
 * raised outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Nordetia.Core.Services.Platform;

namespace Nordetia.Core.Services.Jobs
{
	public class TaskReportingService : ServiceBase, ITaskReportingService
	{
		private object locker = new object();
		private Dictionary<int, TaskReportEventArgs> allEvents;

		public TaskReportingService() : base(nameof(TaskReportingService)) { 
			this.allEvents = new Dictionary<int, TaskReportEventArgs>();
        }


		public event EventHandler<TaskReportEventArgs> TaskReportReceived;

		public TaskReportEventArgs GetLastRecordedEvent() {
			lock (locker)
			{
				var maxTaskId = GetMaxTaskId();
                if (allEvents.ContainsKey(maxTaskId))
                    return allEvents[maxTaskId];
			}
			return null;
		}

		/// <summary>
		/// Each new id is one more than the current highest, so an empty map yields 1 and ids {1,
		/// 3} yield 4. An id can be handed out again once it is the highest and completes.
		/// </summary>
		public int GetTaskId() {
            lock (locker)
			{
				var maxTaskId = GetMaxTaskId();
                var nextId = maxTaskId + 1;
                allEvents.Add(nextId, null);
                return nextId;
			}
		}

		public void TaskCompleted(int id) {
			TaskReportEventArgs lastEvent = null;
            lock (locker)
			{
				if (allEvents.ContainsKey(id))
					allEvents.Remove(id);
				var maxTaskId = GetMaxTaskId();
				// Ids start at 1, so 0 means no task remains and subscribers are sent null.
				// Otherwise they get the event of the highest remaining task, which may itself be
				// null.
				if (maxTaskId > 0)
				{
					lastEvent = allEvents[maxTaskId];
				}
			}
			TaskReportReceived?.Invoke(this, lastEvent);
		}
		
		public void ReportTextEvent(int id, string message, string category)
		{
			this.RecordEventAndInvoke(id, new TaskReportEventArgs(message, category));
		}

		public void ReportOngoingEvent(int id, string message, int maxValue, int currentValue, string category) {
			var progress = new TaskReportProgress(maxValue, currentValue);
			this.RecordEventAndInvoke(id, new TaskReportEventArgs(message, isOngoing: true, progress: progress, category: category));
		}

		public void ReportOngoingEvent(int id, string message, string category)
		{
			this.RecordEventAndInvoke(id, new TaskReportEventArgs(message, isOngoing: true, category: category));
		}

		/// <summary>
		/// Rebuilds each event that carries progress with its sample clock set to now; no event is
		/// raised.
		/// </summary>
		public void ResetProgressSampleClocks() {
			lock (locker) {
				var keys = allEvents.Keys.ToList();
				foreach (var key in keys)
				{
					var evt = allEvents[key];

					if (evt?.Progress == null)
					{ continue; }

                    var newProgress = evt.Progress.WithSampleClock(DateTime.Now);
                    allEvents[key] = new TaskReportEventArgs(evt.Message, evt.IsOngoing, newProgress, evt.Category);
				}
			}
        }

		private void RecordEventAndInvoke(int id, TaskReportEventArgs args){
			if(Logger.IsDebugEnabled){
				Logger.Debug("Event Id: {0}; Message: {1}; Ongoing: {2}", id, args.Message, args.IsOngoing);
				if(args.Progress != null)
					Logger.Debug("Event Progress: Min: {0}; Max: {1}; Current: {2}", args.Progress.Min, args.Progress.Max, args.Progress.Current);
			}
			var invoke = false;
			lock (locker)
			{
				// Ids must come from GetTaskId and not yet be completed; any other id throws.
				if (allEvents.ContainsKey(id))
				{
					if (allEvents[id] == null)
					{
						allEvents[id] = args;
					}
					else
					{
						TaskReportProgress progress;
						var currentProgress = allEvents[id].Progress;
						var incomingProgress = args.Progress;
						// A later report with progress is merged into the stored progress via
						// Advance, timed at now, or starts fresh at min 0 if the stored event had
						// none. A report without progress replaces the stored event unchanged.
						if (incomingProgress != null)
						{
							if (currentProgress == null)
							{
								progress = new TaskReportProgress(min: 0, max: incomingProgress.Max, current: incomingProgress.Current);
							}
							else
							{
								progress = currentProgress.Advance(incomingProgress.Max, incomingProgress.Current, DateTime.Now);
							}
							args = new TaskReportEventArgs(args.Message, args.IsOngoing, progress, args.Category);
						}

						allEvents[id] = args;
					}

				}
				else
				{
					throw new InvalidOperationException($"The Id {id} was invalid!");
				}

				if (id == GetMaxTaskId())
					invoke = true;
			}
            if(invoke)
                TaskReportReceived?.Invoke(this, args);
		}

		/// <summary>
		/// Returns 0 for an empty map. The lock is re-entrant, so this can be called from inside
		/// the other locked blocks.
		/// </summary>
		private int GetMaxTaskId()
		{
			lock (locker)
			{
                if (!allEvents.Keys.Any())
                    return 0;
                return allEvents.Keys.Max();
			}
		}
	}
}
