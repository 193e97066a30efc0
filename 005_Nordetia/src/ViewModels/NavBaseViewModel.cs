/*
 * Base for navigation view-models. It resolves the view-model loader and the navigation service
 * from the MvvmCross IoC container at construction and keeps them for subclasses, along with the
 * view-model type passed in, through protected read-only properties.
 */
using System;
using System.Runtime.CompilerServices;
using MvvmCross;
using MvvmCross.ViewModels;

namespace Nordetia.ViewModels
{
    public class NavBaseViewModel : NordetiaViewModel
    {
        private readonly IMvxViewModelLoader _mvxViewModelLoader;
        private readonly INordetiaNavigationService _nordetiaNavigationService;
        private readonly Type _selectedViewModelType;

        protected IMvxViewModelLoader MvxViewModelLoader => _mvxViewModelLoader;

        protected INordetiaNavigationService NordetiaNavigationService => _nordetiaNavigationService;

        protected Type SelectedViewModelType => _selectedViewModelType;

        public NavBaseViewModel(Type selectedViewModelType)
        {
            // Both services are resolved from the global container, not passed in, so they must be
            // registered before any subclass is constructed.
            _mvxViewModelLoader = Mvx.IoCProvider.Resolve<IMvxViewModelLoader>();
            _nordetiaNavigationService = Mvx.IoCProvider.Resolve<INordetiaNavigationService>();
            _selectedViewModelType = selectedViewModelType;
        }
    }
}
