// Stand-in for MvvmCross: an ObservableCollection with range operations, notifying on the main thread.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using MvvmCross.Base;

namespace MvvmCross.ViewModels
{
    public class MvxObservableCollection<T> : ObservableCollection<T>
    {
        private int _suppressEvents;

        public void AddRange(IEnumerable<T> items)
        {
            List<T> toAdd = items.ToList();
            Batch(() => toAdd.ForEach(Add));
        }

        public void RemoveItems(IEnumerable<T> items)
        {
            List<T> toRemove = items.ToList();
            Batch(() => toRemove.ForEach(item => Remove(item)));
        }

        public void ReplaceWith(IEnumerable<T> items)
        {
            List<T> replacement = items.ToList();
            Batch(() =>
            {
                Clear();
                replacement.ForEach(Add);
            });
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (_suppressEvents == 0)
            {
                MvxMainThread.ExecuteAsync(() => base.OnCollectionChanged(e), false);
            }
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (_suppressEvents == 0)
            {
                MvxMainThread.ExecuteAsync(() => base.OnPropertyChanged(e), false);
            }
        }

        /// <summary>Runs the changes with events held back, then raises one Reset.</summary>
        private void Batch(System.Action changes)
        {
            _suppressEvents++;
            try
            {
                changes();
            }
            finally
            {
                _suppressEvents--;
            }

            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
