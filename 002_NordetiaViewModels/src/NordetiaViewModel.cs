/*
 * Lets view models get shared services by resolving them from the MvvmCross IoC container on first
 * access and caching them in private fields. The command manager can be set per instance; when it
 * is unset, the application manager's dashboard command manager is used. The generic subclass
 * keeps whatever value MvvmCross passes to Prepare.
 */
using MvvmCross.Navigation;
using MvvmCross.ViewModels;

using Nordetia.Core.Services.DataStore;
using Nordetia.Core.Services;
using Nordetia.Core.Commands;

using Zejji.Entity;

namespace Nordetia.ViewModels
{
    public class NordetiaViewModel : MvxViewModel
    {
        private IMvxNavigationService navigationService;
        public IMvxNavigationService NavigationService
        {
            get
            {
                // Resolved on the first get rather than in a constructor, so subclasses need no
                // constructor arguments for these services. Later gets return the cached instance.
                if (navigationService == null) navigationService = MvvmCross.Mvx.IoCProvider.Resolve<IMvxNavigationService>();
                return navigationService;
            }
        }

        private IDbContextScopeFactory dbContextScopeFactory;
        public IDbContextScopeFactory DbContextScopeFactory
        {
            get
            {
                if (dbContextScopeFactory == null) dbContextScopeFactory = MvvmCross.Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
                return dbContextScopeFactory;
            }
        }

        private INordetiaDataProviderService nordetiaDataProvider;
        public INordetiaDataProviderService NordetiaDataProvider
        {
            get
            {
                if (nordetiaDataProvider == null) nordetiaDataProvider = MvvmCross.Mvx.IoCProvider.Resolve<INordetiaDataProviderService>();
                return nordetiaDataProvider;
            }
        }

        private IApplicationManagerService applicationManagerService;
        public IApplicationManagerService ApplicationManagerService
        {
            get
            {
                if (applicationManagerService == null) applicationManagerService = 
                        MvvmCross.Mvx.IoCProvider.Resolve<IApplicationManagerService>();
                return applicationManagerService;
            }
        }

        private ICommandManagerService commandManager;

        public ICommandManagerService CommandManager
        { 
            get
            {
                // This uses the same cached field as ApplicationManagerService, so whichever
                // property is read first resolves it.
                if (applicationManagerService == null) applicationManagerService =
                           MvvmCross.Mvx.IoCProvider.Resolve<IApplicationManagerService>();
                // An explicitly set manager wins. Setting the property back to null makes later
                // gets return DashboardCommandManager again.
                return commandManager == null ? applicationManagerService.DashboardCommandManager : commandManager; 
            }   
            set => commandManager = value; 
        }

    }

    public abstract class NordetiaViewModel<T> : NordetiaViewModel, IMvxViewModel<T>
    {
        /// <summary>
        /// Only Prepare sets this, so it stays default(T) until MvvmCross calls Prepare.
        /// </summary>
        public T Parameter { get; private set; }

        /// <summary>
        /// Overrides must call base.Prepare, or Parameter keeps its default value.
        /// </summary>
        public virtual void Prepare(T parameter)
        {
            Parameter = parameter;
        }
    }
}
