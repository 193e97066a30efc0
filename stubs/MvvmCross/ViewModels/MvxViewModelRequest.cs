// Stand-in for MvvmCross: a request to show a view model, with bundles and presentation hints.
using System;

namespace MvvmCross.ViewModels
{
    public class MvxViewModelRequest
    {
        public MvxViewModelRequest(Type viewModelType)
        {
            ViewModelType = viewModelType;
        }

        public Type ViewModelType { get; }

        /// <summary>The already loaded view model to show; null lets the view loader build one.</summary>
        public IMvxViewModel ViewModelInstance { get; set; }

        public static MvxViewModelRequest GetDefaultRequest(Type viewModelType)
        {
            return new MvxViewModelRequest(viewModelType);
        }
    }

    public class MvxViewModelRequest<TViewModel> : MvxViewModelRequest where TViewModel : IMvxViewModel
    {
        public MvxViewModelRequest()
            : base(typeof(TViewModel))
        {
        }
    }

    /// <summary>Values passed with a navigation; the project passes none.</summary>
    public interface IMvxBundle
    {
    }

    public class MvxBundle : IMvxBundle
    {
    }

    /// <summary>Asks the presenter to change what is shown without navigating.</summary>
    public class MvxPresentationHint
    {
        public MvxPresentationHint(MvxBundle body)
        {
            Body = body;
        }

        public MvxBundle Body { get; }
    }
}
