/*
 * Base for services that work with the database: it keeps the injected context-scope factory for
 * subclasses and adds a lazily resolved data provider, while logging comes from ServiceBase.
 */
using MvvmCross;
using Zejji.Entity;
using Nordetia.Core.Services.DataStore;

namespace Nordetia.Core.Services
{
    public abstract class DataAwareServiceBase : ServiceBase
    {
        private IDbContextScopeFactory dbContextScopeFactory;
        private INordetiaDataProviderService nordetiaDataProvider; //NORDETIA Core Data Provider

        protected IDbContextScopeFactory DbContextScopeFactory
        {
            get { return this.dbContextScopeFactory; }
        }

        public INordetiaDataProviderService NordetiaDataProvider
        {
            get
            {
                // Resolved from the MvvmCross container on first read and cached in the field for
                // later reads.
                if (nordetiaDataProvider == null)
                    nordetiaDataProvider = Mvx.IoCProvider.Resolve<INordetiaDataProviderService>();

                return nordetiaDataProvider;
            }
        }

        public DataAwareServiceBase(IDbContextScopeFactory dbContextScopeFactory, string loggerName) : base(loggerName)
        {
            this.dbContextScopeFactory = dbContextScopeFactory;
        }
    }
}
