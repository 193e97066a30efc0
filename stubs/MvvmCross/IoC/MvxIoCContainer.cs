// Stand-in for MvvmCross: a small thread-safe IoC container with constructor injection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace MvvmCross.IoC
{
    public class MvxIoCContainer : IMvxIoCProvider
    {
        private readonly object _sync = new object();
        private readonly Dictionary<Type, Func<object>> _resolvers = new Dictionary<Type, Func<object>>();

        public void RegisterSingleton<TInterface>(TInterface theObject) where TInterface : class
        {
            Register(typeof(TInterface), () => theObject);
        }

        public void RegisterSingleton<TInterface>(Func<TInterface> theConstructor) where TInterface : class
        {
            Register(typeof(TInterface), new SharedInstance(() => theConstructor()).Get);
        }

        public void LazyConstructAndRegisterSingleton<TInterface, TType>()
            where TInterface : class
            where TType : class, TInterface
        {
            Register(typeof(TInterface), new SharedInstance(() => IoCConstruct(typeof(TType))).Get);
        }

        public void RegisterType<TFrom, TTo>()
            where TFrom : class
            where TTo : class, TFrom
        {
            Register(typeof(TFrom), () => IoCConstruct(typeof(TTo)));
        }

        public void RegisterType<TType>() where TType : class
        {
            Register(typeof(TType), () => IoCConstruct(typeof(TType)));
        }

        public T Resolve<T>() where T : class
        {
            if (!TryResolve(typeof(T), out object resolved))
            {
                throw new InvalidOperationException("Nothing is registered for " + typeof(T).FullName);
            }

            return (T)resolved;
        }

        public bool TryResolve<T>(out T resolved) where T : class
        {
            bool found = TryResolve(typeof(T), out object value);
            resolved = (T)value;
            return found;
        }

        public object IoCConstruct(Type type)
        {
            // Most parameters first; the first constructor whose parameters are all registered
            // (or optional) wins.
            ConstructorInfo[] constructors = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance)
                .OrderByDescending(c => c.GetParameters().Length)
                .ToArray();

            foreach (ConstructorInfo constructor in constructors)
            {
                ParameterInfo[] parameters = constructor.GetParameters();
                if (!parameters.All(p => CanResolve(p.ParameterType) || p.HasDefaultValue))
                {
                    continue;
                }

                object[] arguments = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    arguments[i] = TryResolve(parameters[i].ParameterType, out object argument)
                        ? argument
                        : parameters[i].DefaultValue;
                }

                try
                {
                    return constructor.Invoke(arguments);
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
            }

            throw new InvalidOperationException("Cannot construct " + type.FullName
                + ": no public constructor whose parameters can all be resolved");
        }

        private void Register(Type type, Func<object> resolver)
        {
            lock (_sync)
            {
                _resolvers[type] = resolver;
            }
        }

        private bool CanResolve(Type type)
        {
            lock (_sync)
            {
                return _resolvers.ContainsKey(type);
            }
        }

        private bool TryResolve(Type type, out object resolved)
        {
            Func<object> resolver;
            lock (_sync)
            {
                _resolvers.TryGetValue(type, out resolver);
            }

            // The resolver runs outside the registry lock, so constructors may resolve in turn.
            resolved = resolver?.Invoke();
            return resolver != null;
        }

        /// <summary>
        /// Builds its value once, on first use; a failed build is retried on the next use.
        /// </summary>
        private sealed class SharedInstance
        {
            private readonly Func<object> _build;
            private object _value;
            private bool _built;
            private bool _building;

            public SharedInstance(Func<object> build)
            {
                _build = build;
            }

            public object Get()
            {
                lock (this)
                {
                    if (_built)
                    {
                        return _value;
                    }

                    if (_building)
                    {
                        throw new InvalidOperationException("Circular dependency while building a singleton");
                    }

                    _building = true;
                    try
                    {
                        _value = _build();
                        _built = true;
                        return _value;
                    }
                    finally
                    {
                        _building = false;
                    }
                }
            }
        }
    }
}
