using MvvmCross;
using NLog;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Nordetia.Core.Services
{
    // Base class for a Service
    public abstract class ServiceBase : IDisposable
    {
        // NLog stuff
        ILogger _logger;
        /// <summary>
        /// The logger is set once in the constructor and never changes.
        /// </summary>
        protected ILogger Logger { get { return _logger; } }

        // Ctor with logger name
        public ServiceBase(string loggerName)
            : base()
        {
            // Each service gets a named NLog logger, so its log lines can be filtered by that
            // name.
            _logger = LogManager.GetLogger(loggerName);
        }

        // Convenience method for getting a constructor-supplied service
        public T GetRequiredService<T>() where T : class
        {
            // The service is resolved from the MvvmCross container on every call and is not
            // cached.
            var service = Mvx.IoCProvider.Resolve<T>();
            return service;
        }

        // IDisposable interface
        public virtual void Dispose()
        {
        }
    }
}
