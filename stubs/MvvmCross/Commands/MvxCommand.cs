// Stand-in for MvvmCross: commands with optional can-execute predicates.
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross.Base;

namespace MvvmCross.Commands
{
    public interface IMvxCommand : ICommand
    {
        void RaiseCanExecuteChanged();

        void Execute();

        bool CanExecute();
    }

    public interface IMvxAsyncCommand : IMvxCommand
    {
    }

    public abstract class MvxCommandBase
    {
        public event EventHandler CanExecuteChanged;

        /// <summary>Raised on the main thread, where bound controls listen.</summary>
        public void RaiseCanExecuteChanged()
        {
            MvxMainThread.ExecuteAsync(() => CanExecuteChanged?.Invoke(this, EventArgs.Empty), true);
        }
    }

    public class MvxCommand : MvxCommandBase, IMvxCommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public MvxCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute();

        public bool CanExecute() => CanExecute(null);

        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                _execute();
            }
        }

        public void Execute() => Execute(null);
    }

    public class MvxCommand<T> : MvxCommandBase, IMvxCommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public MvxCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(Cast(parameter));

        public bool CanExecute() => CanExecute(null);

        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                _execute(Cast(parameter));
            }
        }

        public void Execute() => Execute(null);

        private static T Cast(object parameter) => parameter == null ? default(T) : (T)parameter;
    }

    /// <summary>Runs a task; it cannot run again until the running one ends.</summary>
    public class MvxAsyncCommand : MvxCommandBase, IMvxAsyncCommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool> _canExecute;
        private int _running;

        public MvxAsyncCommand(Func<Task> execute, Func<bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter) => _running == 0 && (_canExecute == null || _canExecute());

        public bool CanExecute() => CanExecute(null);

        // async void: a failure reaches the UI dispatcher's unhandled-exception handler.
        public async void Execute(object parameter)
        {
            if (!CanExecute(parameter))
            {
                return;
            }

            _running++;
            RaiseCanExecuteChanged();
            try
            {
                await _execute();
            }
            finally
            {
                _running--;
                RaiseCanExecuteChanged();
            }
        }

        public void Execute() => Execute(null);
    }
}
