using MvvmCross;
using NLog;
using Nordetia.Core.Resources;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;
using Zejji.Entity;

namespace Nordetia.Core.Services.Jobs;

/// <summary>
/// Rescans the folders of one library and, if it has more than one live root, deletes every root
/// after the first.
/// </summary>
public class LibraryFolderCrawlJob : BaseJob, IJob
{
    private static ILogger logger = LogManager.GetCurrentClassLogger();
    private readonly long libraryId;


    private readonly IDbContextScopeFactory dbContextScopeFactory;
    private readonly ILibraryService libraryService;
    private readonly ILibraryFolderService libraryFolderService;

    public LibraryFolderCrawlJob(long libraryId)
    {
        this.libraryId = libraryId;

        dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
        libraryService = Mvx.IoCProvider.Resolve<ILibraryService>();
        libraryFolderService = Mvx.IoCProvider.Resolve<ILibraryFolderService>();
    }

    public JobPriority Priority => JobPriority.VeryHigh;

    public async Task Execute(CancellationToken token)
    {
        logger.Trace("LibraryFolderCrawlJob::Execute()");
        var taskId = TaskReportingService.GetTaskId();
        try
        {
            TaskReportingService.ReportOngoingEvent(taskId, Strings.Task_Report_EnumFolder, Strings.Task_Category_Scan_For_Changes);
            // A missing library is logged at Info level and ends the job; the finally block still
            // marks the task completed.
            var library = libraryService.GetLibraryDeepLoad(libraryId);
            if (library == null)
            {
                logger.Info("No library found for id {0}", libraryId);
                return;
            }

            // There is a known bug where the Library roots can get duplicated. This does not appear to affect background processing, but
            // will result in new photos uploads adding all media to the first root while the others remain empty. The following is a nietzean
            // fix. Remove the excess roots.
            var rootFolders = library.Folders.Where(folder => folder != null && !folder.Removed).ToList();
            if (rootFolders.Count > 1)
            {
                using (var dbScope = dbContextScopeFactory.Create())
                {
                    // The first root in list order is the one kept, so which root survives depends
                    // on the order Folders is loaded in.
                    foreach (var folder in rootFolders.Skip(1))
                    {
                        try
                        {
                            // A failed delete is logged and the loop moves on, so the remaining
                            // duplicates are still removed and saved.
                            libraryFolderService.Delete(folder);
                        }
                        catch (Exception exc)
                        {
                            logger.Error(exc, "Error trying to cleanup duplicate folders");
                        }
                    }
                    // All deletes are committed together when the scope saves.
                    await dbScope.SaveChangesAsync();
                }
            }

            // Folders are resolved only after duplicate roots are gone, so the scan runs against
            // the single remaining root.
            libraryService.ResolveFolders(library, true);
        }
        catch (Exception e)
        {
            // Every error is swallowed here; the job never throws to its caller.
            logger.Error(e);
        }
        finally
        {
            //Make sure we flag task as completed so it can be cleaned up.
            TaskReportingService.TaskCompleted(taskId);
        }

        logger.Trace("LibraryFolderCrawlJob::Completed()");
    }
}
