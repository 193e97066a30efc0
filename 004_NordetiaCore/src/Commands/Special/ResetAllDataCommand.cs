/*
 * Deletes every data file the platform reports after shutting the application down, keeping a
 * temporary backup so a failed delete can be rolled back. Execute waits, shuts the application
 * down, and releases pooled SQLite connections and cached context options. It then copies each
 * existing file into a fresh temp folder and deletes the originals. If any delete fails, files
 * that are now missing are copied back from the backup, the temp folder is removed and the error
 * is rethrown to the caller.
 */
using System.Collections.Generic;
using System.IO;
using NLog;
using Microsoft.Data.Sqlite;
using Nordetia.Repository;
using Zejji.Entity;
using System.Threading.Tasks;
using System;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Services;
using MvvmCross;

namespace Nordetia.Core.Commands.Special
{
	public class ResetAllDataCommand : UndoableCommand
	{
		private static ILogger logger = LogManager.GetCurrentClassLogger();
        private IApplicationManagerService applicationManagerService;
        private IPlatformServices platformServices;

        public ResetAllDataCommand()
		{
			applicationManagerService = Mvx.IoCProvider.Resolve<IApplicationManagerService>();
            platformServices = Mvx.IoCProvider.Resolve<IPlatformServices>();
        }

		public override async Task Execute()
		{
            logger.Info("Execute() begin");

            await Task.Delay(5000);

            await applicationManagerService.ShutdownApplication();

			// Pooled SQLite connections can keep database files open, so the pools are cleared
			// before anything is deleted.
			SqliteConnection.ClearAllPools();

            // Only the concrete DbContextFactory has cached options to clear; any other
            // implementation is left as it is.
            IDbContextFactory dbContextFactory = Mvx.IoCProvider.Resolve<IDbContextFactory>();
            (dbContextFactory as DbContextFactory)?.ClearCachedOptions();

            try
			{
				List<string> filesToDelete = this.platformServices.GetDataFilesList();

				// Copy all files to a temp folder before deleting
				string tempFolder = Path.Combine(Path.GetTempPath(), "nordetia_temp");
				// A backup folder left from an earlier run is removed, so stale copies can never
				// be restored.
				if (Directory.Exists(tempFolder))
					Directory.Delete(tempFolder, true);
				DirectoryInfo tempLocation = Directory.CreateDirectory(tempFolder);
				foreach (string file in filesToDelete)
				{
					// Copies are prefixed with the file's index in the list so that same-named
					// files from different folders don't collide; for example, entry 2
					// ".../data.db" becomes "2_data.db". Files that don't exist get no copy.
					if (File.Exists(file))
						File.Copy(file, Path.Combine(tempLocation.FullName, filesToDelete.IndexOf(file) + "_" + Path.GetFileName(file)));
				}

				try
				{
					//Now delete all the original file locations
					foreach (string file in filesToDelete)
					{
						logger.Debug("Deleting file '{0}'", file);

						if (File.Exists(file) && !IOUtilities.DeleteFile(file, 10))
							throw new IOException("Unable to delete locked data file '" + file + "'");

						logger.Debug("File deleted");
					}

					Directory.Delete(tempLocation.FullName, true);
				}
				catch (Exception ex)
				{
					logger.Error(ex, "Error deleting. Restore original files..");

					//Error. Restore the original files
					foreach (string file in filesToDelete)
					{
						// Only missing files are restored; a file that had no backup copy, because
						// it didn't exist before, stays missing.
						if (!File.Exists(file))
						{
							logger.Info("Restoring '{0}'", file);

							string tempCopy = Path.Combine(tempLocation.FullName, filesToDelete.IndexOf(file) + "_" + Path.GetFileName(file));

							if (File.Exists(tempCopy))
								File.Copy(tempCopy, file);
						}
					}

					Directory.Delete(tempLocation.FullName, true);

					throw;
				}
			}
			catch (Exception ex)
			{
				// Errors from the copy phase also land here, and they are rethrown without any
				// restore step.
				logger.Error(ex, "Unexpected error in ResetAllDataCommand()");
				throw;
			}
			finally
			{
				logger.Info("Execute() completed");
            }
		}

		public override Task<bool> CanUndo() => Task.FromResult(false);
		public override Task Redo() => Task.CompletedTask;
		public override Task Undo() => Task.CompletedTask;
	}
}
