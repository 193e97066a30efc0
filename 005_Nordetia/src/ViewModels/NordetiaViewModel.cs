/*
 * Supplies a base view model whose services are resolved lazily from the MvvmCross IoC container
 * on first read and then cached per instance. The command manager falls back to the application
 * manager service's dashboard command manager unless one has been assigned. The generic subclass
 * adds a parameter that arrives through Prepare and is kept in Parameter.
 */
namespace Nordetia.ViewModels
{
    using MvvmCross;
    using MvvmCross.Navigation;
    using MvvmCross.ViewModels;
    using Nordetia.Core.Commands;
    using Nordetia.Core.Services;
    using Nordetia.Core.Services.DataStore;
    using Nordetia.Helpers;

    using IDbContextScopeFactory = EntityFrameworkCore.DbContextScope.IDbContextScopeFactory;

    /// <summary>
    /// The nordetia view model.
    /// </summary>
    public class NordetiaViewModel : MvxViewModel
    {
        private IMvxNavigationService navigationServiceBacking;

        private IDbContextScopeFactory dbContextScopeFactoryBacking;

        private INordetiaDataProviderService nordetiaDataProviderBacking;

        private IApplicationManagerService applicationManagerBacking;

        private ICommandManagerService commandMgr;

        /// <summary>
        /// Gets the navigation service.
        /// </summary>
        public IMvxNavigationService NavigationService
        {
            get
            {
                // The service is resolved only while the backing field is null, so each instance
                // resolves once and later reads reuse the cached service. The other lazy
                // properties follow the same pattern.
                if (this.navigationServiceBacking == null)
                {
                    this.navigationServiceBacking = Mvx.IoCProvider.Resolve<IMvxNavigationService>();
                }

                return this.navigationServiceBacking;
            }
        }

        /// <summary>
        /// Gets the db context scope factory.
        /// </summary>
        public IDbContextScopeFactory DbContextScopeFactory
        {
            get
            {
                if (this.dbContextScopeFactoryBacking == null)
                {
                    this.dbContextScopeFactoryBacking = Mvx.IoCProvider.Resolve<IDbContextScopeFactory>();
                }

                return this.dbContextScopeFactoryBacking;
            }
        }

        /// <summary>
        /// Gets the data provider.
        /// </summary>
        public INordetiaDataProviderService NordetiaDataProvider
        {
            get
            {
                if (this.nordetiaDataProviderBacking == null)
                {
                    this.nordetiaDataProviderBacking = Mvx.IoCProvider.Resolve<INordetiaDataProviderService>();
                }

                return this.nordetiaDataProviderBacking;
            }
        }

        /// <summary>
        /// Gets or sets the command manager.
        /// </summary>
        public ICommandManagerService CommandManager
        {
            get
            {
                // The application manager is resolved on first read whether or not a command
                // manager has been assigned.
                if (this.applicationManagerBacking == null)
                {
                    this.applicationManagerBacking = Mvx.IoCProvider.Resolve<IApplicationManagerService>();
                }

                // With no value assigned, each read returns the application manager's current
                // DashboardCommandManager instead of caching it. Example: with nothing set, reads
                // give the dashboard manager; after setting X, reads give X; after setting null,
                // reads give the dashboard manager again.
                if (this.commandMgr == null)
                {
                    return this.applicationManagerBacking.DashboardCommandManager;
                }

                return this.commandMgr;
            }

            set
            {
                this.commandMgr = value;
            }
        }
    }

    /// <summary>
    /// The NORDETIA view model.
    /// </summary>
    /// <typeparam name="T"> parameter. </typeparam>
    public abstract class NordetiaViewModel<T> : NordetiaViewModel, IMvxViewModel<T>
    {
        /// <summary>
        /// Gets the parameter.
        /// </summary>
        public T Parameter
        {
            get;
            // The private setter means only Prepare assigns Parameter, so it stays default(T)
            // until Prepare runs.
            private set;
        }

        /// <summary>
        /// The prepare.
        /// </summary>
        /// <param name="parameter">
        /// The parameter.
        /// </param>
        public virtual void Prepare(T parameter)
        {
            // An override that does not call this base method leaves Parameter at default(T).
            this.Parameter = parameter;
        }
    }
}
