using MvvmCross.Commands;
using MvvmCross.ViewModels;

namespace Nordetia.ViewModels
{
    /// <summary>
    /// Base for the cards of the suggestions person picker: a card can be selected with the keyboard
    /// and activated through its SelectCommand.
    /// </summary>
    public abstract class PersonPickerCardViewModelBase : MvxNotifyPropertyChanged
    {
        protected readonly SuggestionsPersonPickerViewModel parent;

        private bool isSelected;
        public bool IsSelected
        {
            get { return isSelected; }
            set { SetProperty(ref isSelected, value); }
        }

        private MvxCommand selectCommand;
        public MvxCommand SelectCommand
        {
            get { return selectCommand ?? (selectCommand = new MvxCommand(Select)); }
        }

        protected PersonPickerCardViewModelBase(SuggestionsPersonPickerViewModel parent)
        {
            this.parent = parent;
        }

        protected abstract void Select();
    }
}
