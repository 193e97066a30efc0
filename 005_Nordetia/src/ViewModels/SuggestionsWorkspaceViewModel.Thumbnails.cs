/*
 * Regenerates face thumbnails for the given people by running a RegenerateFaceThumbnailCommand
 * through CommandManager.
 */
using EntityFrameworkCore.DbContextScope;
using FontAwesome5;
using LinqKit;
using System;
using System.Threading.Tasks;
using System.Windows;
using Nordetia.Core.Algorithm.Core.Clustering.Models;
using Nordetia.Core.Algorithm.Infrastructure;
using Nordetia.Core.Algorithm.Models;
using Nordetia.Core.Commands;
using Nordetia.Core.Commands.Special;
using Nordetia.Core.Extensions.TaskExtensions;
using Nordetia.Core.Models;
using Nordetia.Core.Services.Database;
using Nordetia.Messages;
using Nordetia.ViewModels.FileActions;

namespace Nordetia.ViewModels
{
    public partial class SuggestionsWorkspaceViewModel : WorkspaceViewModel<object, SuggestionsWorkspaceViewModelState>, IPhotoDetailsPaneParent, ICommonFaceItemParentViewModel
    {
        public async Task ReloadThumbnailsForPeople(long[] personIds)
        {
            try
            {
                // ConfigureAwait(true) resumes on the captured context once the command completes.
                await CommandManager.Execute(new RegenerateFaceThumbnailCommand(personIds)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Any exception is logged with an empty message and not rethrown, so a caller
                // awaiting this method never sees the failure.
                Logger.Error(ex, "");
            }
        }
    }
}
