/*
 * A stored event record: a type, event data kept as text, an optional trigger date, the last time
 * it triggered, an active flag and its creation time.
 */
namespace Nordetia.Repository.Models
{
    using System;
    using Nordetia.Repository.Enums;
    
    public class ScheduledEvent
    {
        public int Id { get; set; }
        public ScheduledEventType EventType { get; set; }
        public string EventData { get; set; }
        public Nullable<System.DateTime> TriggerOnDate { get; set; }
        public Nullable<System.DateTime> LastTriggeredOnDate { get; set; }
        public bool Active { get; set; }
        public System.DateTime CreatedOn { get; set; }
    }
}
