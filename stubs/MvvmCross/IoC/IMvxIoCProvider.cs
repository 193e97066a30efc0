// Stand-in for MvvmCross: the IoC container interface.
using System;

namespace MvvmCross.IoC
{
    public interface IMvxIoCProvider
    {
        /// <summary>Registers an existing instance, returned by every resolve.</summary>
        void RegisterSingleton<TInterface>(TInterface theObject) where TInterface : class;

        /// <summary>Registers a factory run on the first resolve; its result is shared from then on.</summary>
        void RegisterSingleton<TInterface>(Func<TInterface> theConstructor) where TInterface : class;

        /// <summary>Registers a type built (with constructor injection) on the first resolve and shared from then on.</summary>
        void LazyConstructAndRegisterSingleton<TInterface, TType>()
            where TInterface : class
            where TType : class, TInterface;

        /// <summary>Registers a type built anew (with constructor injection) on every resolve.</summary>
        void RegisterType<TFrom, TTo>()
            where TFrom : class
            where TTo : class, TFrom;

        /// <summary>Registers a concrete type under itself, built anew on every resolve.</summary>
        void RegisterType<TType>() where TType : class;

        T Resolve<T>() where T : class;

        bool TryResolve<T>(out T resolved) where T : class;

        /// <summary>Builds the type through the public constructor with the most parameters that can all be resolved.</summary>
        object IoCConstruct(Type type);
    }
}
