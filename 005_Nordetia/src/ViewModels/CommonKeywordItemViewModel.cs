/*
 * Abstract base for a keyword item that keeps the Keyword passed to its constructor, which cannot
 * be replaced later because its setter is private. It also holds a Selected flag and two lazily
 * cached commands that call the abstract LeftClick_Action and Negatory_Action, which every
 * subclass must implement.
 */
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using System.Threading.Tasks;
using Nordetia.Repository.Models;

namespace Nordetia.ViewModels
{
    public abstract class CommonKeywordItemViewModel : MvxViewModel
    {
        private bool _selected;
        private Keyword _keyword;
        private MvxCommand _leftClickCommand;
        private MvxCommand _negatoryCommand;

        protected abstract Task LeftClick_Action();
        protected abstract Task Negatory_Action();
        public bool Selected
        {
            get => _selected;
            set => SetProperty(ref _selected, value);
        }
        public Keyword Keyword
        {
            get => _keyword;
            private set => SetProperty(ref _keyword, value);
        }
        public MvxCommand LeftClickCommand
        {
            get
            {
                // The returned Task is discarded, so the command returns without waiting for the
                // action and does not observe its failure.
                _leftClickCommand ??= new MvxCommand(() => { LeftClick_Action(); });
                return _leftClickCommand;
            }
        }
        public MvxCommand NegatoryCommand
        {
            get
            {
                _negatoryCommand ??= new MvxCommand(() => { Negatory_Action(); });
                return _negatoryCommand;
            }
        }

        public CommonKeywordItemViewModel(Keyword keyword)
        {
            Keyword = keyword;
        }
    }
}
