/*
 * A stored job record with a type, name and text job data. It has an optional library id and
 * nullable times for its last start, last completion and next scheduled run.
 */
namespace Nordetia.Repository.Models
{
    using System;
    using Nordetia.Repository.Enums;
    
    public class ScheduledJob
    {
        public long Id { get; set; }
        public Nullable<long> LibraryId { get; set; }
        public JobType JobType { get; set; }
        public string Name { get; set; }
        public string JobData { get; set; }
        public Nullable<System.DateTime> LastStartTime { get; set; }
        public Nullable<System.DateTime> LastCompletedTime { get; set; }
        public Nullable<System.DateTime> NextScheduledExecuteTime { get; set; }
    }
}
