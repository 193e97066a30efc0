// Stand-in for MvvmCross: maps view model types to view types.
using System;

namespace MvvmCross.Views
{
    public interface IMvxViewsContainer
    {
        Type GetViewType(Type viewModelType);
    }
}
