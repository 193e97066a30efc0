/*
 * Top-navigation item: the constructor copies labels, icons, count, badge and a click handler from
 * CommonTopNavItemParams. Clicking marks the item selected, unless toggling was disabled, and then
 * raises SelectionTriggered, to which the parameters' handler is subscribed. Dispose removes that
 * handler again.
 */
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using System;

namespace Nordetia.ViewModels
{
    public class CommonTopNavItemViewModel : MvxNotifyPropertyChanged, IDisposable
    {
        public string Label { get; private set; }
        public string ToolTip { get; private set; }
        public string DefaultIconSource { get; private set; }
        public string SelectedIconSource { get; private set; }
        /// <summary>
        /// This is a public field, so writing it directly skips the Count setter and raises neither
        /// Count nor CountGreaterThanZero notifications.
        /// </summary>
        public long count = 0;
        private MvxCommand _clickCommand;
        private bool _lastRightButton;
        private bool _selected;
        private bool _hasBadge;
        private readonly bool _canToggleSelection;

        public long Count
        {
            get => count;
            set
            {
                SetProperty(ref count, value);
                // CountGreaterThanZero is computed from Count, so its notification is raised by
                // hand. For example, setting Count from 0 to 3 notifies both properties.
                RaisePropertyChanged("CountGreaterThanZero");
            }
        }
        public bool CountGreaterThanZero { get => Count > 0; }
        public MvxCommand ClickCommand
        {
            get
            {
                _clickCommand ??= new MvxCommand(() =>
                {
                    Click();
                });
                return _clickCommand;
            }
        }
        public bool LastRightButton { get => _lastRightButton; }
        public bool Selected
        {
            get => _selected;
            set => SetProperty(ref _selected, value);
        }
        public bool HasBadge { get => _hasBadge; set => SetProperty(ref _hasBadge, value); }

        public event EventHandler SelectionTriggered;
        public EventHandler SelectionTriggeredAction;

        public CommonTopNavItemViewModel(CommonTopNavItemParams parameters)
        {
            _selected = false;
            _hasBadge = false;

            Label = parameters.Label;
            ToolTip = parameters.ToolTip;
            DefaultIconSource = parameters.IconSource;
            SelectedIconSource = parameters.IconSelectedSource;
            SelectionTriggeredAction = parameters.ClickEventHandler;
            Selected = parameters.Selected;
            // A null value becomes true, so clicks select the item unless the parameters pass
            // false explicitly.
            _canToggleSelection = parameters.CanToggleSelection ?? true;
            Count = parameters.Count;
            HasBadge = parameters.Badge;
            // == is an ordinal, case-sensitive comparison, so only the exact tooltip "Settings"
            // sets this flag.
            _lastRightButton = ToolTip == "Settings";

            if (SelectionTriggeredAction != null)
            {
                // The same delegate is kept in SelectionTriggeredAction so that Dispose can
                // unsubscribe it later.
                SelectionTriggered += parameters.ClickEventHandler;
            }
        }

        private void Click()
        {
            if(_canToggleSelection)
            {
                // Click never clears Selected, so with toggling disabled the flag keeps whatever
                // value it had.
                Selected = true;
            }
            SelectionTriggered?.Invoke(this, new EventArgs());
        }

        public void Dispose()
        {
            if (SelectionTriggeredAction != null)
            {
                // This removes whatever delegate SelectionTriggeredAction holds at this moment.
                // Any other subscribers to SelectionTriggered stay attached.
                SelectionTriggered -= SelectionTriggeredAction;
            }
            SelectionTriggeredAction = null;
        }
    }
}
