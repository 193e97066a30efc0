/*
 * Stored job definition with a type, name and text data, plus its last start, last completion and
 * next planned run. LibraryId is nullable, so a job need not target one library.
 */
using System;
using Nordetia.Repository.Enums;

namespace Nordetia.Repository.Models
{
	public class ScheduledJob
	{
		public long Id { get; set; }
		public long? LibraryId { get; set; }
		public JobType JobType { get; set; }
		public string Name { get; set; }
		public string JobData { get; set; }
		public DateTime? LastStartTime { get; set; }
		public DateTime? LastCompletedTime { get; set; }
		public DateTime? NextScheduledExecuteTime { get; set; }
	}
}
