// Stand-in for MvvmCross.Platforms.Wpf: how a view is presented (window or content).
using System;

namespace MvvmCross.Platforms.Wpf.Presenters.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public abstract class MvxBasePresentationAttribute : Attribute
    {
        /// <summary>The view model the view shows, when not given by MvxViewFor or the name.</summary>
        public Type ViewModelType { get; set; }
    }

    /// <summary>Shows the view in its own window; Modal shows it as a dialog.</summary>
    public class MvxWindowPresentationAttribute : MvxBasePresentationAttribute
    {
        public bool Modal { get; set; }
    }

    /// <summary>
    /// Shows the view as the content of the root window. With StackNavigation the view it
    /// replaces comes back when it closes.
    /// </summary>
    public class MvxContentPresentationAttribute : MvxBasePresentationAttribute
    {
        public bool StackNavigation { get; set; } = true;
    }
}
