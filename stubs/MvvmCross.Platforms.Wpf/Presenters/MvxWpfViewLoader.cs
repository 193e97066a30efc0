// Stand-in for MvvmCross.Platforms.Wpf: finds the view for a view model and builds it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace MvvmCross.Platforms.Wpf.Presenters
{
    public interface IMvxWpfViewLoader
    {
        /// <summary>Builds the view with the request's view model (loaded anew when the request has none) as its DataContext.</summary>
        FrameworkElement CreateView(MvxViewModelRequest request);
    }

    internal sealed class MvxWpfViewLoader : IMvxWpfViewLoader
    {
        public FrameworkElement CreateView(MvxViewModelRequest request)
        {
            Type viewType = Mvx.IoCProvider.Resolve<IMvxViewsContainer>().GetViewType(request.ViewModelType);
            var view = (FrameworkElement)Activator.CreateInstance(viewType);
            view.DataContext = request.ViewModelInstance
                ?? Mvx.IoCProvider.Resolve<IMvxViewModelLoader>().LoadViewModel(request, null);
            return view;
        }
    }

    /// <summary>
    /// Looks through the loaded assemblies: a view named by [MvxViewFor] or by its presentation
    /// attribute's ViewModelType first, else the MvxWpfView/MvxWindow called XView or X for XViewModel.
    /// </summary>
    internal sealed class MvxWpfViewsContainer : IMvxViewsContainer
    {
        private readonly object _sync = new object();
        private readonly Dictionary<Type, Type> _found = new Dictionary<Type, Type>();

        public Type GetViewType(Type viewModelType)
        {
            lock (_sync)
            {
                if (!_found.TryGetValue(viewModelType, out Type viewType))
                {
                    viewType = Find(viewModelType);
                    _found[viewModelType] = viewType;
                }

                return viewType;
            }
        }

        private static Type Find(Type viewModelType)
        {
            List<Type> views = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(LoadableTypes)
                .Where(t => t.IsClass && !t.IsAbstract && typeof(FrameworkElement).IsAssignableFrom(t))
                .ToList();

            Type named = views.FirstOrDefault(t =>
                t.GetCustomAttribute<MvxViewForAttribute>()?.ViewModel == viewModelType
                || t.GetCustomAttribute<MvxBasePresentationAttribute>()?.ViewModelType == viewModelType);
            if (named != null)
            {
                return named;
            }

            string baseName = viewModelType.Name.EndsWith("ViewModel", StringComparison.Ordinal)
                ? viewModelType.Name.Substring(0, viewModelType.Name.Length - "ViewModel".Length)
                : viewModelType.Name;
            List<Type> mvxViews = views
                .Where(t => typeof(MvxWpfView).IsAssignableFrom(t) || typeof(MvxWindow).IsAssignableFrom(t))
                .ToList();

            return mvxViews.FirstOrDefault(t => t.Name == baseName + "View")
                ?? mvxViews.FirstOrDefault(t => t.Name == baseName)
                ?? throw new InvalidOperationException("No view found for " + viewModelType.FullName);
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }
    }
}
