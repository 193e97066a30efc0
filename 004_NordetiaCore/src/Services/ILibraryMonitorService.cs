using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services
{
    /// <summary>
    /// Defines the library monitor service, which watches library folders for changes.
    /// </summary>
    public interface ILibraryMonitorService
    {
        /// <summary>
        /// Starts monitoring all libraries.
        /// </summary>
        Task StartMonitoringAllLibraries();

        /// <summary>
        /// Starts monitoring the given library.
        /// </summary>
        /// <param name="library">Library to monitor.</param>
        void StartMonitoringLibrary(Library library);

        /// <summary>
        /// Attempts to resume monitoring for the given library.
        /// </summary>
        /// <param name="libraryId">Identifier of the library.</param>
        void TryResumeMonitoringForLibrary(long libraryId);

        /// <summary>
        /// Stops monitoring all libraries.
        /// </summary>
        void StopMonitoringAllLibraries();

        /// <summary>
        /// Stops monitoring the given library.
        /// </summary>
        /// <param name="libraryId">Identifier of the library.</param>
        void StopMonitoringLibrary(long libraryId);

        /// <summary>
        /// Determines whether the given library is monitored.
        /// </summary>
        /// <param name="libraryId">Identifier of the library.</param>
        bool IsLibraryMonitored(long libraryId);
    }
}
