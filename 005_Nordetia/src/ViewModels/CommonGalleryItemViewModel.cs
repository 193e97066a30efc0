/*
 * Abstract base for one gallery item that a view binds to: it holds a Selected flag that raises
 * change notification and exposes eight commands. Each command is built on first read and then
 * cached, and each forwards to a virtual hook that does nothing by default. Subclasses supply the
 * behaviour by overriding only the hooks they need. The commands share no state and need no call
 * order. NegatoryCommand is the only one that awaits its hook, which returns a Task.
 */
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using System.Threading.Tasks;

namespace Nordetia.ViewModels
{
    public abstract class CommonGalleryItemViewModel : MvxNotifyPropertyChanged
    {
        /// <summary>
        /// The field is protected so subclasses can write it directly, but doing so bypasses
        /// SetProperty and raises no change notification for Selected.
        /// </summary>
        protected bool selected;
        private MvxCommand _focusCommand;
        private MvxCommand _replaceSelectionsCommand;
        private MvxCommand _toggleSelectionCommand;
        private MvxCommand _rangeSelectCommand;
        private MvxCommand _confirmCommand;
        private MvxCommand _negatoryCommand;
        private MvxCommand _reassignCommand;
        private MvxCommand _addCommand;
        public bool Selected
        {
            get => selected;
            set => SetProperty(ref selected, value);
        }
        public MvxCommand FocusCommand
        {
            get
            {
                // ??= creates the command only on the first read, so every later read, such as a
                // second binding, gets the same instance.
                _focusCommand ??= new MvxCommand(() => { Focus(); });
                return _focusCommand;
            }
        }
        public MvxCommand ReplaceSelectionsCommand
        {
            get
            {
                _replaceSelectionsCommand ??= new MvxCommand(() => { ReplaceSelections(); });
                return _replaceSelectionsCommand;
            }
        }
        public MvxCommand ToggleSelectionCommand
        {
            get
            {
                _toggleSelectionCommand ??= new MvxCommand(() => { ToggleSelection(); });
                return _toggleSelectionCommand;
            }
        }
        public MvxCommand RangeSelectCommand
        {
            get
            {
                _rangeSelectCommand ??= new MvxCommand(() => { RangeSelect(); });
                return _rangeSelectCommand;
            }
        }
        public MvxCommand ConfirmCommand
        {
            get
            {
                _confirmCommand ??= new MvxCommand(() => { Confirm(); });
                return _confirmCommand;
            }
        }
        public MvxCommand NegatoryCommand
        {
            get
            {
                // The async lambda makes Execute return when NegatoryAction first yields, not when
                // its task completes.
                _negatoryCommand ??= new MvxCommand(async () => { await NegatoryAction(); });
                return _negatoryCommand;
            }
        }
        public MvxCommand ReassignCommand
        {
            get
            {
                _reassignCommand ??= new MvxCommand(() => { Reassign(); });
                return _reassignCommand;
            }
        }
        public MvxCommand AddCommand
        {
            get
            {
                _addCommand ??= new MvxCommand(() => { Add(); });
                return _addCommand;
            }
        }

        /// <summary>
        /// This hook is internal, unlike the protected ones, so code in the same assembly can call
        /// it directly as well as through FocusCommand.
        /// </summary>
        internal virtual void Focus()
        {
        }

        protected virtual void ReplaceSelections()
        {
        }

        protected virtual void ToggleSelection()
        {
        }

        protected virtual void RangeSelect()
        {
        }

        /// <summary>
        /// The default task is already complete, so NegatoryCommand finishes at once when a
        /// subclass does not override this.
        /// </summary>
        protected virtual Task NegatoryAction()
        {
            return Task.CompletedTask; // just so that we can have an async option
        }

        protected virtual void Reassign()
        {
        }

        protected virtual void Confirm()
        {
        }

        protected virtual void Add()
        {
        }
    }
}
