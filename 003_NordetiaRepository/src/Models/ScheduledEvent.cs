/*
 * Stored event with a type, free-form text data, an optional trigger date, the last time it fired,
 * and an active flag.
 */
using System;

namespace Nordetia.Repository.Models
{
	public class ScheduledEvent
	{
		public int Id { get; set; }
		public ScheduledEventType EventType { get; set; }
		public string EventData { get; set; }
		public DateTime? TriggerOnDate { get; set; }
		public DateTime? LastTriggeredOnDate { get; set; }
		public bool Active { get; set; }
		public DateTime CreatedOn { get; set; }
	}
}
