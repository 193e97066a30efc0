/*
 * Gives data-aware services a base that holds a DbContextScope factory supplied at construction
 * and a data provider fetched from the MvvmCross IoC container on first use, while ServiceBase
 * sets up the named logger.
 */
using EntityFrameworkCore.DbContextScope;
using MvvmCross;

namespace Nordetia.Core.Services
{
    // Base class for a DbContextScopeFactory-aware Service
    public abstract class DataAwareServiceBase : ServiceBase
    {
        // Data provider service
        Nordetia.Core.Services.DataStore.INordetiaDataProviderService _dataProvider;

        // DbContextScopeFactory instance.
        IDbContextScopeFactory _dbContextScopeFactory;
        /// <summary>
        /// Only derived classes can read it; it returns the constructor's factory unchanged.
        /// </summary>
        protected IDbContextScopeFactory DbContextScopeFactory { get { return _dbContextScopeFactory; } }

        /// <summary>
        /// Resolved on the first read and cached in the field, so later reads reuse the same
        /// instance.
        /// </summary>
        public Nordetia.Core.Services.DataStore.INordetiaDataProviderService NordetiaDataProvider { get { if (_dataProvider == null) _dataProvider = Mvx.IoCProvider.Resolve<Nordetia.Core.Services.DataStore.INordetiaDataProviderService>(); return _dataProvider; } }

        // Ctor with dbContextScopeFactory (passes on to base class)
        public DataAwareServiceBase(IDbContextScopeFactory dbContextScopeFactory, string loggerName)
            : base(loggerName)
        {
            // Stored as given, with no null check.
            _dbContextScopeFactory = dbContextScopeFactory;
        }
    }
}
