using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zejji.Entity;
using MvvmCross;
using Nordetia.Core.Models;
using Nordetia.Core.Services.DataStore;
using Nordetia.Core.Services.Entities;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Commands
{
    /// <summary>
    /// Base for commands that record which external face ids and subjects they touch, so callers
    /// can monitor them after the command runs.
    /// </summary>
    public abstract class UndoableCommand : IUndoableCommand
    {
        protected HashSet<string> ModifiedExternalFaceIds { get; private set; }
        protected HashSet<string> ModifiedSubjects { get; private set; }
        protected IDbContextScopeFactory DbContextScopeFactory
        {
            // Services are resolved from the container on first use and cached, so a command can
            // be constructed before they are registered.
            get { return _dbContextScopeFactory ?? (_dbContextScopeFactory = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>()); }
        }

        protected INordetiaDataProviderService NordetiaDataProvider
        {
            get
            {
                return _nordetiaDataProvider ?? (_nordetiaDataProvider = Mvx.IoCProvider.Resolve<INordetiaDataProviderService>());
            }
        }

        protected ISettingsService SettingsService
        {
            get
            {
                return _settingsService ?? (_settingsService = Mvx.IoCProvider.Resolve<ISettingsService>());
            }
        }

        private IDbContextScopeFactory _dbContextScopeFactory;
        private INordetiaDataProviderService _nordetiaDataProvider;
        private ISettingsService _settingsService;

      public UndoableCommand()
        {
            // Both sets start empty, so a command that adds nothing reports empty arrays rather
            // than null.
            ModifiedExternalFaceIds = new HashSet<string>();
            ModifiedSubjects = new HashSet<string>();
        }

        /// <summary>
        /// This should be used to track changes that will need to be rolled back (called from undo)
        /// </summary>
        /// <returns></returns>
        public virtual object GetPostExecuteState()
        {
            // Null means no state to roll back; overrides pair this with SetPreExecuteState.
            return null;
        }

        /// <summary>
        /// Restores changes modified during a previous execute
        /// </summary>
        /// <param name="state"></param>
        public virtual void SetPreExecuteState(object state)
        {
        }

        /// <summary>
        /// Returns the external face ids to be monitored
        /// </summary>
        public virtual string[] GetExternalFaceIdsToMonitor()
        {
            // Returns a copy, so callers cannot change the tracked set through the array.
            return ModifiedExternalFaceIds.ToArray();
        }

        public virtual string[] GetSubjectsToMonitor()
        {
            return ModifiedSubjects.ToArray();
        }

        public abstract Task Execute();

        public abstract Task Undo();

        public abstract Task Redo();

        public abstract Task<bool> CanUndo();

        /// <summary>
        /// The HashSet already ignores duplicates; adding an id twice leaves one entry.
        /// </summary>
        protected void AddExternalFacesToMonitorList(IEnumerable<string> externalFaceIds)
        {
            foreach (var externalFaceId in externalFaceIds)
            {
                if (!ModifiedExternalFaceIds.Contains(externalFaceId))
                {
                    ModifiedExternalFaceIds.Add(externalFaceId);
                }
            }
        }

        protected void AddSubjectsToMonitorList(IEnumerable<string> subjects)
        {
            foreach (var subject in subjects)
            {
                if (!ModifiedSubjects.Contains(subject))
                {
                    ModifiedSubjects.Add(subject);
                }
            }
        }

        /// <summary>
        /// Get the faces that are suitable for recognition by the minimum submit face quality score
        /// Use this when uploading to the api
        /// </summary>
        /// <returns></returns>
        protected TrackedFace[] GetApiTrackedFaces(IList<TrackedFace> trackedFaces)
        {
            // The threshold is read on every call, so a settings change applies to the next split.
            var minimumSubmitFaceQualityScore = SettingsService.GetSettings().MinimumSubmitFaceQualityScore;
            return trackedFaces.Where(a => a.IsSuitableForRecognition(minimumSubmitFaceQualityScore)).ToArray();
        }

        /// <summary>
        /// Get the faces that are not suitable for recognition (see <see cref="GetApiTrackedFaces"/>)
        /// </summary>
        /// <returns></returns>
        protected TrackedFace[] GetFacesNotApiTracked(IList<TrackedFace> trackedFaces)
        {
            var minimumSubmitFaceQualityScore = SettingsService.GetSettings().MinimumSubmitFaceQualityScore;
            return trackedFaces.Where(a => !a.IsSuitableForRecognition(minimumSubmitFaceQualityScore)).ToArray();
        }
    }
}
