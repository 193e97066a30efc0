using System;
using System.Threading.Tasks;
using Nordetia.Core.Commands;

namespace Nordetia.Core.Services
{
    /// <summary>
    /// Specifies the processing status for a command
    /// </summary>
    public enum CommandProcessingStatus
    {
        /// <summary>
        /// Indicates a command has started processing
        /// </summary>
        Started,
        /// <summary>
        /// Indicates a command has completed processing
        /// </summary>
        Complete
    }

    /// <summary>
    /// Defines the application manager service.
    /// </summary>
    public interface IApplicationManagerService
    {
        /// <summary>
        /// Occurs when the face template process is complete.
        /// </summary>
        event EventHandler<CommandProcessingStatus> CommandProcessingStatus;

        /// <summary>
        /// Occurs when face template process has published changes messages
        /// </summary>
        event EventHandler EntityChangesPublished;

        /// <summary>
        /// Gets the command manager service.
        /// </summary>
        ICommandManagerService DashboardCommandManager { get; }

        /// <summary>
        /// Synchronous, unlike the other startup steps here, so the caller blocks until it returns.
        /// </summary>
        void InitializeDatabase();

        /// <summary>
        /// Configures the environment.
        /// </summary>
        Task ConfigureEnvironment();

        /// <summary>
        /// Starts up required services.
        /// </summary>
        Task StartupRequiredServices();

        /// <summary>
        /// Starts the SDK processes.
        /// </summary>
        Task StartupSdkProcesses();

        /// <summary>
        /// Stops the SDK processes.
        /// </summary>
        Task StopSdkProcesses();

        /// <summary>
        /// Start monitoring SDK processes.
        /// </summary>
        Task StartMonitoringSdkProcesses();

        /// <summary>
        /// Schedule jobs
        /// </summary>
        Task ScheduleJobs();

        /// <summary>
        /// Cleanups the application.
        /// </summary>
        Task ShutdownApplication();

        /// <summary>
        /// This contract sets no order between InitializeDatabase, InitializeDataStore and
        /// ConfigureEnvironment. Callers decide it.
        /// </summary>
        Task InitializeDataStore();

        /// <summary>
        /// Publish notification event
        /// </summary>
        void RaiseCommandProcessingStatusChanged(object sender, CommandProcessingStatus status);

        /// <summary>
        /// Publish notification event
        /// </summary>
        void RaiseEntityChangesPublished(object sender);

        /// <summary>
        /// Locks the application.
        /// </summary>
        /// <param name="eventId">The event identifier.</param>
        void LockApplication(string eventId);

        /// <summary>
        /// Unlocks the application.
        /// </summary>
        void UnlockApplication();

        /// <summary>
        /// Gets a value indicating whether this instance is running face template process.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is running face template process; otherwise, <c>false</c>.
        /// </value>
        bool IsRunningFaceTemplateProcess { get; }

        /// <summary>
        /// State is keyed by workspace Type and typed as object, so callers cast it back to the
        /// type they saved.
        /// </summary>
        object GetWorkspaceState(Type workspaceType);
        /// <summary>
        /// Saving again for the same Type supplies the state that GetWorkspaceState returns for
        /// that Type.
        /// </summary>
        void SaveWorkspaceState(Type workspaceType, object state);

        /// <summary>
        /// Pairs with IsInitialized. This contract offers no way to clear the flag.
        /// </summary>
        void SetInitialized();
        bool IsInitialized();
    }
}
