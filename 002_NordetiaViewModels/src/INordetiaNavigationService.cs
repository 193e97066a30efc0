/*
 * Contract for moving between workspace view models by type, with optional parameters, for opening
 * or returning from the people views, and for reporting the current workspace.
 */
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using System;
using System.Threading.Tasks;

namespace Nordetia.ViewModels {
    public interface INordetiaNavigationService {
        Task NavigateToWorkspace(Type viewModelType, object navParameter = null);
        Task NavigateToWorkspace<T>(Type viewModelType, T viewModelParameter, object navParameter = null);
        Task OpenPeopleInSeparateWindowAsync();
        Task ReturnFromPeopleDetailsAsync();
        Type GetActualWorkspace();
        IWorkspaceViewModel GetCurrentWorkspace();
    }
}
