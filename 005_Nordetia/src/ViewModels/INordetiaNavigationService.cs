/*
 * Navigates to a workspace by view model type, with optional typed and navigation parameters, and
 * reports the current workspace type.
 */
using System;
using System.Threading.Tasks;

namespace Nordetia.ViewModels
{
    public interface INordetiaNavigationService
    {
        Task NavigateToWorkspace(Type viewModelType, object navParameter = null);
        Task NavigateToWorkspace<T>(Type viewModelType, T viewModelParameter, object navParameter = null);

        Type GetActualWorkspace();
    }
}
