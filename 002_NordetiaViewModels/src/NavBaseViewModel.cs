/*
 * Base for navigation view models: it resolves the view model loader and the navigation service
 * from the IoC container, and keeps the view model type passed to its constructor.
 */
using System;
using MvvmCross;
using MvvmCross.ViewModels;

namespace Nordetia.ViewModels;

public class NavBaseViewModel : NordetiaViewModel
{
    protected IMvxViewModelLoader MvxViewModelLoader { get; } = Mvx.IoCProvider.Resolve<IMvxViewModelLoader>();

    protected INordetiaNavigationService NordetiaNavigationService { get; } = Mvx.IoCProvider.Resolve<INordetiaNavigationService>();
    protected Type SelectedViewModelType { get; }

    public NavBaseViewModel(Type selectedViewModelType)
    {
        SelectedViewModelType = selectedViewModelType;
    }
}
