/*
 * Carries a scheduled event handler's outcome: whether the event is finished, when to run it
 * again, and data to store with it.
 */
using System;
using Nordetia.Repository.Models;

namespace EventScheduling
{
    class ScheduledEventResult
    {
        bool isCompleted = false;

        public bool IsCompleted() => isCompleted;

        public void SetCompleted(bool completed) => isCompleted = completed;


        DateTime? runAt = null;

        public DateTime? GetRunAt() => runAt;

        public void SetRunAt(DateTime? value) => runAt = value;


        public string EventData { get; set; }
    }
}
