/*
 * Removes duplicate folder entries from one library, then has the library service resolve that
 * library's folders. Execute deep-loads the library by the id given to the constructor. It deletes
 * every active folder except the first inside a single DbContext scope and saves once, then calls
 * ResolveFolders. Exceptions inside the try block are logged rather than rethrown, and the task
 * report is completed either way.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Resources2;
using NLog;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;
using EntityFrameworkCore.DbContextScope;

namespace Nordetia.Core.Services.Jobs
{
    public class LibraryFolderCrawlJob : BaseJob, IJob {
        private static ILogger logger = LogManager.GetCurrentClassLogger();

        public JobPriority Priority => JobPriority.VeryHigh;

        private readonly long _libraryId;
        private readonly IDbContextScopeFactory _dbContextScopeFactory;
        private readonly ILibraryService _libraryService;
        private readonly ILibraryFolderService _libraryFolderService;

        public LibraryFolderCrawlJob(long libraryId) : base()
        {
            _libraryId = libraryId;
            _dbContextScopeFactory = MvvmCross.Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
            _libraryService = MvvmCross.Mvx.IoCProvider.Resolve<ILibraryService>();
            _libraryFolderService = MvvmCross.Mvx.IoCProvider.Resolve<ILibraryFolderService>();
        }

        public async Task Execute(CancellationToken token) {

            logger.Trace(Nordetia.Logging.LogMessage.Job_Execution_Active);
            int taskId = TaskReportingService.GetTaskId();

            try
            {
                TaskReportingService.ReportOngoingEvent(taskId, StringResources.Task_Report_EnumFolder,  StringResources.Task_Category_Folder_Scan);

                //first clean up duplicates
                var library = _libraryService.GetLibraryDeepLoad(_libraryId);

                // Null and removed folders are ignored. For example, folders A, null, B (removed),
                // C give the list A, C, so only C is deleted. With zero or one active folder,
                // nothing is deleted.
                var folderClone = library.Folders.Where(a => a != null && !a.Removed).ToList();
                if (folderClone.Count > 1)
                {
                    using (var dbContext = _dbContextScopeFactory.Create())
                    {
                        //skip the first folder since it is not a duplicate
                        foreach (var secondaryFolder in folderClone.Skip(1)) {
                            try {
                                // A failed delete is logged and the loop continues, so the
                                // remaining duplicates are still deleted and saved.
                                _libraryFolderService.Delete(secondaryFolder);
                            } catch (System.Exception ex) {
                                logger.Error(ex, Nordetia.Logging.LogMessage.Library_Crawl_FailedDelete);
                            }
                        }

                        // Runs inside the using block, so the deletes pending in this scope are
                        // committed together before the scope is disposed.
                        await dbContext.SaveChangesAsync();
                    }
                }

                // Runs even when no duplicates were found or deleted.
                _libraryService.ResolveFolders(library, true);

            }
            catch (System.Exception ex)
            {
                // Errors from loading, deleting, saving or resolving stop there, so the caller of
                // Execute does not see them.
                logger.Error(ex);
            }
            finally
            { 
                TaskReportingService.TaskCompleted(taskId);
            }

            logger.Trace(Nordetia.Logging.LogMessage.Job_Execution_Completed);
        
        }
    }
}
