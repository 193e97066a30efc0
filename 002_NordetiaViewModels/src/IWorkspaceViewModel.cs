/*
 * Contract for workspace view models: the type of their top navigation view model, dictionaries of
 * parameters passed across navigation, and an asynchronous check that the state is valid for
 * navigation.
 */
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Nordetia.ViewModels {
    public interface IWorkspaceViewModel : IMvxViewModel {

        Type TopNavViewModelType { get; }

        IDictionary<string, object> PassoverParameters { set; }

        IDictionary<string, object> ParametersToPassover { get; }

        void PrepareParametersToPassover();

        void PreparePassoverParameters();

        Task<bool> IsValidStateForNavigation();
    }
}
