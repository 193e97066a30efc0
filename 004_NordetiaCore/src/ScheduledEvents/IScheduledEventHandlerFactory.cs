using Nordetia.Repository.Models;

namespace Nordetia.Core.ScheduledEvents
{
    /// <summary>
    /// Defines the scheduled event handler factory. This interface
    /// allows for obtaining a scheduled event handler for a particular
    /// scheduled event type.
    /// </summary>
    public interface IScheduledEventHandlerFactory
    {
        /// <summary>
        /// Create the event handler for the scheduled event.
        /// </summary>
        /// <param name="scheduledEvent"></param>
        IScheduledEventHandler CreateEventHandler(ScheduledEvent scheduledEvent);
    }
}
