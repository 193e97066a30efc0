/*
 * Routes MvvmCross view-model requests in WPF to one of three places: a standalone People window,
 * a named ContentControl region somewhere in the visual tree, or the base presenter's default
 * handling. Show resolves the view type and checks a static flag on NordetiaNavigationService
 * first. Only after that does it check for a region attribute on the view. Region lookup picks a
 * root (an open window whose type name matches RootView, else the presenter's own ContentControl)
 * and then searches its visual tree by element name. The attribute class and extension methods
 * supply that region metadata from the view type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MvvmCross;
using MvvmCross.Platforms.Wpf.Presenters;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using MvvmCross.Views;
using Nordetia.Core.Messaging;
using Nordetia.ViewModels;

namespace Nordetia.Windows.Tray.Infrastructure
{
    /**********************************************************************************************************
    * Note: Implementing Regions - https://github.com/MvvmCross/MvvmCross/issues/2349
    */
    public class MvxMultiRegionWpfViewPresenter : MvxWpfViewPresenter
    {
        /// <summary>
        /// Root control handed to the base presenter; it also serves as the region search root when
        /// RootView is empty or no open window matches it.
        /// </summary>
        private readonly ContentControl _ContentControl;

        public MvxMultiRegionWpfViewPresenter(ContentControl contentControl) : base(contentControl)
        {
            _ContentControl = contentControl;
        }

        public override Task<bool> Show(MvxViewModelRequest request)
        {
            // Despite the name, this holds the view type registered for the requested view model,
            // and region attributes are read from this view type.
            Type viewModel = GetView(request);

            // NordetiaNavigationService.OpenPeopleInSeparateWindowAsync asks for People in a window of
            // its own instead of the CurrentWorkspace region.
            if (NordetiaNavigationService.RequestPeopleWindowPresentation && request.ViewModelType == typeof(PeopleViewModel))
            {
                // This check runs before the region check, so while the flag is set a People view
                // gets its own window even if it carries a region attribute.
                return ShowPeopleWindow(Mvx.IoCProvider.Resolve<IMvxWpfViewLoader>().CreateView(request));
            }

            if (viewModel.HasRegionAttribute())
            {
                IMvxWpfViewLoader viewLoader = Mvx.IoCProvider.Resolve<IMvxWpfViewLoader>();
                FrameworkElement view = viewLoader.CreateView(request);

                // If no ContentControl with the region name exists under the root, SearchVisual
                // returns null, the type test below fails and the request falls through to
                // base.Show.
                DependencyObject regionPanel = SearchVisual<ContentControl>(FindRootView(viewModel.GetRegionRootView()), viewModel.GetRegionName());

                if (regionPanel is ContentControl)
                {
                    ContentControl regionItem = regionPanel as ContentControl;

                    if (regionItem != null)
                    {
                        // Replaces whatever the region held; the previous view is simply detached
                        // here, with no view-model teardown.
                        regionItem.Content = view;

                        return Task.FromResult(true);
                    }
                }
            }

            return base.Show(request);
        }

        protected override Task<bool> ShowContentView(FrameworkElement element, MvxContentPresentationAttribute attribute, MvxViewModelRequest request)
        {
            return base.ShowContentView(element, attribute, request);
        }

        protected override Task<bool> ShowWindow(FrameworkElement element, MvxWindowPresentationAttribute attribute, MvxViewModelRequest request)
        {
            // Modal windows are owned by the main window so they stay above it; non-modal requests
            // and elements that are not Windows pass through unchanged.
            if (attribute.Modal && element is Window)
            {
                (element as Window).Owner = Application.Current.MainWindow;
            }

            return base.ShowWindow(element, attribute, request);
        }

        /// <summary>
        /// The People window tells the top nav bars it is open (PeopleWindowStatusMessage) and comes to
        /// the front when asked (PeopleWindowActivateMessage) until it is closed.
        /// </summary>
        private Task<bool> ShowPeopleWindow(FrameworkElement view)
        {
            // The same messenger instance is captured by the Closed handler, so the open and
            // closed status messages go through one messenger.
            IMvxMessenger messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();
            // The window takes the view's DataContext so bindings on the window itself see the
            // same view model as its content.
            Window window = new Window { Content = view, DataContext = view.DataContext, Title = Nordetia.ViewModels.Resources.Strings.NavMenu_People };
            // Activation is marshalled to the UI thread; the token is kept so the subscription can
            // be dropped when the window closes.
            MvxSubscriptionToken activateToken = messenger.SubscribeOnMainThread<PeopleWindowActivateMessage>(message => window.Activate());
            window.Closed += (sender, e) =>
            {
                // Disposing first means a later activate message cannot reach a closed window; the
                // view model is then destroyed and listeners told the window is gone.
                activateToken.Dispose();
                (view.DataContext as IMvxViewModel)?.ViewDestroy();
                messenger.Publish(new PeopleWindowStatusMessage(this, false));
            };
            window.Show();
            // Published after Show, so listeners hear "open" only once the window is visible.
            messenger.Publish(new PeopleWindowStatusMessage(this, true));
            return Task.FromResult(true);
        }

        private static Type GetView(MvxViewModelRequest request)
        {
            return Mvx.IoCProvider.Resolve<IMvxViewsContainer>().GetViewType(request.ViewModelType);
        }

        /// <summary>
        /// Matches open windows by runtime type short name, not by title. The loop does not break,
        /// so if several windows match, the last one enumerated wins.
        /// </summary>
        private DependencyObject FindRootView(string viewName)
        {
            if (!string.IsNullOrEmpty(viewName))
            {
                DependencyObject main = null;

                foreach (var window in Application.Current.Windows)
                {
                    if (window.GetType().Name == viewName)
                    {
                        main = window as DependencyObject;
                    }
                }

                if (main != null)
                {
                    return main;
                }
            }

            return this._ContentControl;
        }

        /// <summary>
        /// Depth-first search that never tests searchRoot itself. A child that is not T is searched
        /// recursively at once. A T child with the wrong name is set aside until all direct
        /// children are checked, and then its subtree is searched. With an empty name the first T
        /// child found wins. Example: children [Grid, ContentControl "A"] searching "B": the Grid
        /// subtree is searched fully, "A" is deferred, then A's descendants are searched. Returns
        /// null for a null root or no match.
        /// </summary>
        internal static T SearchVisual<T>(DependencyObject searchRoot, string name) where T : DependencyObject
        {
            if (searchRoot == null)
            {
                return null;
            }

            T returnItem = null;

            // get number of children
            int childCount = VisualTreeHelper.GetChildrenCount(searchRoot);

            // Holds T children whose name did not match, so their subtrees are searched only after
            // the nearer siblings.
            List<DependencyObject> notMatchingChildren = new List<DependencyObject>();

            for (int i = 0; i < childCount; i++)
            {
                // get child
                DependencyObject child = VisualTreeHelper.GetChild(searchRoot, i);

                if (child as T == null)
                {
                    // recursively call self to enumerate children
                    returnItem = SearchVisual<T>(child, name);

                    if (returnItem != null)
                    {
                        break;
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(name))
                    {
                        FrameworkElement frameworkElement = child as FrameworkElement;

                        if (frameworkElement != null && frameworkElement.Name == name)
                        {
                            returnItem = child as T;

                            break;
                        }

                        notMatchingChildren.Add(child);
                    }
                    else
                    {
                        returnItem = child as T;

                        break;
                    }
                }
            }

            if (returnItem == null)
            {
                // now, we need to search the children of the children
                for (int i = 0; i < notMatchingChildren.Count; i++)
                {
                    var child = notMatchingChildren[i];

                    returnItem = SearchVisual<T>(child, name);

                    if (returnItem != null)
                    {
                        break;
                    }
                }
            }

            return returnItem;
        }
    }
    /// <summary>
    /// Presentation hint with no parameters; the cast picks the base constructor that takes an
    /// MvxBundle.
    /// </summary>
    public class MvxPanelPopToRootPresentationHint : MvxPresentationHint
    {
        public MvxPanelPopToRootPresentationHint()
            : base((MvxBundle) null)
        {
        }
    }

    /// <summary>
    /// With Inherited = false, the inherit flag used by the extension methods has no effect, so
    /// only an attribute declared on the view class itself counts.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class MvxRegionAttribute : Attribute
    {
        public MvxRegionAttribute(string regionName)
        {
            this.Name = regionName;
        }

        /// <summary>
        /// Compared with FrameworkElement.Name of the target ContentControl.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Optional; compared with the short type name of an open window, and empty means the
        /// presenter's root control.
        /// </summary>
        public string RootView { get; set; }
    }

    /**********************************************************************************************************
    * Note: Implementing Regions - https://github.com/MvvmCross/MvvmCross/issues/2349
    */
    public static class MvxWpfExtensionMethods
    {
        /// <summary>
        /// True only when the view type itself declares MvxRegionAttribute.
        /// </summary>
        public static bool HasRegionAttribute(this Type view)
        {
            return view.GetCustomAttributes(typeof(MvxRegionAttribute), true).Any();
        }

        /// <summary>
        /// Throws InvalidOperationException when the attribute is absent, so callers check
        /// HasRegionAttribute first, as Show does.
        /// </summary>
        public static string GetRegionName(this Type view)
        {
            object[] customAttributes = view.GetCustomAttributes(typeof(MvxRegionAttribute), true);

            if (!customAttributes.Any())
            {
                throw new InvalidOperationException("The view does not have a MvxRegionAttribute");
            }

            return ((MvxRegionAttribute)customAttributes.First()).Name;
        }

        /// <summary>
        /// May return null when RootView was not set; FindRootView then falls back to the
        /// presenter's root control.
        /// </summary>
        public static string GetRegionRootView(this Type view)
        {
            object[] customAttributes = view.GetCustomAttributes(typeof(MvxRegionAttribute), true);

            if (!customAttributes.Any())
            {
                throw new InvalidOperationException("The view does not have a MvxRegionAttribute");
            }

            return ((MvxRegionAttribute)customAttributes.First()).RootView;
        }
    }
}
