/*
 * Common base for services: each instance takes an NLog logger named by its subclass's string, can
 * resolve services from the MvvmCross container, and has an overridable Dispose that does nothing.
 */
using MvvmCross;
using NLog;
using System;

namespace Nordetia.Core.Services
{
    public abstract class ServiceBase : IDisposable
    {
        private ILogger logger;

        protected ILogger Logger
        {
            get { return this.logger; }
        }

        public ServiceBase(string loggerName)
        {
            this.logger = LogManager.GetLogger(loggerName);
        }

        public T GetRequiredService<T>() where T : class
        {
            return Mvx.IoCProvider.Resolve<T>();
        }

        public virtual void Dispose()
        {

        }

    }
}
