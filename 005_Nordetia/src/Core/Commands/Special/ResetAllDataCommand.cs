/*
 * Resets all application data: it waits, shuts the application down through the application
 * manager service, backs up every existing data file listed by the platform services into a fresh
 * temp folder, then deletes the originals. If a deletion fails, files missing from their original
 * path are copied back from that backup, the backup folder is removed and the exception is
 * rethrown to an outer handler that logs it. The command reports that it cannot be undone, and its
 * Undo and Redo do nothing.
 */
using MvvmCross;
using NLog;
using System;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Platform;
using System.IO;

namespace Nordetia.Core.Commands.Special
{
    public class ResetAllDataCommand : UndoableCommand
    {
        #region Private Static Fields
        /// <summary>
        /// The logger.
        /// </summary>
        private static ILogger _logger;
        #endregion

        #region Public Constructors
        /// <summary>
        /// Default constructor.
        /// </summary>
        public ResetAllDataCommand()
        {
            // Both services come from the MvvmCross IoC container, so they must be registered
            // before this command is constructed.
            _applicationManagerService = Mvx.IoCProvider.Resolve<IApplicationManagerService>();
            _platformServices = Mvx.IoCProvider.Resolve<IPlatformServices>();
        }
        #endregion

        #region Private Fields
        /// <summary>
        /// The application maanger service.
        /// </summary>
        private IApplicationManagerService _applicationManagerService;

        /// <summary>
        /// The platform services.
        /// </summary>
        private IPlatformServices _platformServices;
        #endregion

        #region Private Static Constructors

        /// <summary>
        /// Private static constructor.
        /// </summary>
        static ResetAllDataCommand()
        {
            // One logger is shared by all instances of the command.
            _logger = LogManager.GetCurrentClassLogger();
        }
        #endregion

        #region Public Methods
        public async override Task Execute()
        {
            _logger.Info($"Issuing shutdown command");

            // Wait for 5 second before execute the command to make sure that the command process the changes and send to the client
            await Task.Delay(5 * 1000);

            // Shutdown is awaited before any file is touched, so copying and deleting start only
            // after it completes.
            await _applicationManagerService.ShutdownApplication();

            try
            {
                // Copy all database files to Temp folder
                var files = _platformServices.GetDataFilesList();
                // The backup folder sits at a fixed path under the system temp folder and is
                // deleted recursively first, so files from an earlier run never mix with this one.
                var tempFolderPath = Path.Combine(Path.GetTempPath(), "TangentTimePro");
                if (Directory.Exists(tempFolderPath))
                    Directory.Delete(tempFolderPath, true);
                var tempFolder = Directory.CreateDirectory(tempFolderPath);

                foreach (var file in files)
                {
                    // A listed file that does not exist is neither backed up nor later restored.
                    if (File.Exists(file))
                        File.Copy(file, Path.Combine(tempFolder.FullName, files.IndexOf(file) + "_" + Path.GetFileName(file)));
                }

                // Remove Data file
                try
                {
                    foreach (var file in files)
                    {
                        _logger.Debug("   {0}", file);
                        if (File.Exists(file))
                            IOUtilities.DeleteFile(file, retries: 10);

                        _logger.Debug($"   File has been deleted");
                    }

                    // The backup is removed only after every listed file has been deleted without
                    // an exception.
                    Directory.Delete(tempFolder.FullName, true);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"Failed to remove data");

                    foreach (var file in files)
                    {
                        // Only files already gone are restored, and the backup name is rebuilt
                        // with the same index prefix that was used when copying.
                        if (!File.Exists(file))
                        {
                            _logger.Info("Restore '{0}' from temp", file);

                            var tempFile = Path.Combine(tempFolder.FullName, files.IndexOf(file) + "_" + Path.GetFileName(file));
                            if (File.Exists(tempFile))
                                File.Copy(tempFile, file);
                        }
                    }

                    Directory.Delete(tempFolder.FullName, true);

                    // Rethrowing after the rollback lets the outer handler log the failure and
                    // pass it on to the caller.
                    throw;
                }

            }
            catch (Exception Ex)
            {
                _logger.Error(Ex, $"Failed to execute reset all data command");
                throw Ex;
            }
            finally
            {
                // Logged on success and on failure alike.
                _logger.Info($"Command has been executed");
            }
        }

        /// <summary>
        /// Return whether the command can undo
        /// </summary>
        /// <returns></returns>
        public override Task<bool> CanUndo()
        {
            // Undo is refused because the deleted data cannot be brought back once the backup
            // folder is gone.
            return Task.FromResult(false);
        }

        /// <summary>
        /// Redo command.
        /// </summary>
        /// <returns>Task</returns>
        public override Task Redo()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Undo command.
        /// </summary>
        /// <returns>Task</returns>
        public override Task Undo()
        {
            return Task.CompletedTask;
        }
        #endregion
    }
}
