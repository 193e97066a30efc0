using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.Core.ScheduledEvents
{
    /// <summary>
    /// Defines a scheduled event handler. This interface allows for processing
    /// particular scheduled event types.
    /// </summary>
    public interface IScheduledEventHandler
    {
        /// <summary>
        /// Handle the scheduled event triggered.
        /// </summary>
        /// <param name="scheduledEvent"></param>
        Task HandleScheduledEventTriggered(ScheduledEvent scheduledEvent);
    }
}
