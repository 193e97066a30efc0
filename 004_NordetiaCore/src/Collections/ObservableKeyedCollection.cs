using System.Collections.Specialized;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System;
using System.Collections.Generic;
using System.Linq;
using Nordetia.Repository.Models;
using Nordetia.Core.Utility;

namespace Nordetia.Core.Collections
{
    /// <summary>
    /// Represents a dynamic data collection that provides notifications when items get added, removed, 
    /// or when the whole list is refreshed.
    /// </summary>
    /// <typeparam name="T">The type of elements in the collection. Must implement IKeyedEntity.</typeparam>
    public class ObservableKeyedCollection<T> :
        KeyedCollection<long, T>,
        INotifyCollectionChanged,
        INotifyPropertyChanged,
        IDisposable where T : IKeyedEntity<long>
    {
        /// <summary>
        /// Property name raised whenever the number of items changes.
        /// </summary>
        private const string CountString = "Count";

        /// <summary> Property name used for communicating that an indexer change has occurred. </summary>
        private const string IndexerName = "Item[]";

        /// <summary>Number of events suppressed.</summary>
        private int suppressedEventCount;

        /// <summary>
        /// Occurs when the collection changes, either by adding or removing an item.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// PropertyChanged event (per <see cref="INotifyPropertyChanged" />).
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Suppression depth. Each UpdateItemsAndFireReset call raises it by one, and
        /// CollectionChanged fires only while it is zero or below.
        /// </summary>
        private int suppressEvents = 0;

        /// <summary>
        /// Marks the span in which CollectionChanged handlers run, so CheckReentrancy can detect
        /// changes made from inside a handler.
        /// </summary>
        private SimpleReentrancyMonitor _monitor = new SimpleReentrancyMonitor();

        /// <summary>
        /// Initializes a new instance of ObservableKeyedCollection with a default dictionary creation threshold.
        /// </summary>
        public ObservableKeyedCollection()
        {
        }

        /// <summary>
        /// Initializes a new instance of ObservableKeyedCollection with the specified dictionary creation threshold.
        /// </summary>
        public ObservableKeyedCollection(int dictionaryCreationThreshold) :
            base(null, dictionaryCreationThreshold)
        {
        }

        /// <summary>
        /// Initializes a new instance of ObservableKeyedCollection with elements copied from the specified collection.
        /// </summary>
        public ObservableKeyedCollection(IEnumerable<T> collection)
            : this(10)
        {
            if (collection == null)
                throw new ArgumentNullException("collection");

            // CopyFrom writes to Items directly, so no events are raised while the constructor
            // fills the collection.
            CopyFrom(collection);
        }

        /// <summary>
        /// Initializes a new instance of ObservableKeyedCollection with elements copied from the specified list.
        /// </summary>
        public ObservableKeyedCollection(IList<T> list)
        {
            // A null list is not rejected here. CopyFrom skips it and the collection starts empty.
            CopyFrom(list);
        }

        /// <summary>
        /// Adds through Items rather than InsertItem, which bypasses the overrides and their
        /// notifications.
        /// </summary>
        private void CopyFrom(IEnumerable<T> collection)
        {
            IList<T> items = Items;

            if (collection != null && items != null)
            {
                foreach (var item in collection)
                {
                    items.Add(item);
                }
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        private void OnCollectionChanged(NotifyCollectionChangedAction action, object item, int index)
        {
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(action, item, index));
        }

        private void OnCollectionChanged(NotifyCollectionChangedAction action, object item, int index, int oldIndex)
        {
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(action, item, index, oldIndex));
        }

        /// <summary>
        /// NotifyCollectionChangedEventArgs takes the new item before the old one, so the arguments
        /// are passed in the reverse of this method's order.
        /// </summary>
        private void OnCollectionChanged(NotifyCollectionChangedAction action, object oldItem, object newItem, int index)
        {
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(action, newItem, oldItem, index));
        }

        private void OnCollectionReset()
        {
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Returned as IDisposable so the caller wraps the handler call in a using block, as
        /// OnCollectionChanged does.
        /// </summary>
        private IDisposable BlockReentrancy()
        {
            _monitor.Enter();
            return _monitor;
        }

        private void CheckReentrancy()
        {
            // Changes from inside a handler are rejected only when more than one handler is
            // subscribed. A single handler may still modify the collection.
            if (_monitor.Busy)
            {
                if ((CollectionChanged != null) && (CollectionChanged.GetInvocationList().Length > 1))
                    throw new InvalidOperationException("Re-entrancy not allowed");
            }
        }

        private bool ShouldFireEvents()
        {
            return suppressEvents <= 0;
        }

        /// <summary>
        /// Raises the PropertyChanged event to any listeners.
        /// </summary>
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        /// <summary>
        /// Raises the CollectionChanged event to any listeners.
        /// Properties/methods modifying this ObservableCollection will raise
        /// a collection changed event through this virtual method.
        /// </summary>
        /// <remarks>
        /// When overriding this method, either call its base implementation
        /// or call <see cref="BlockReentrancy"/> to guard against reentrant collection changes.
        /// </remarks>
        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // With no subscribers, suppressed events are not counted either, so a batch then ends
            // without a Reset or property events.
            if (CollectionChanged != null)
            {
                if(ShouldFireEvents())
                {
                    // Only CollectionChanged is suppressed. OnPropertyChanged does not check
                    // ShouldFireEvents, so Count and Item[] still fire for every change inside a
                    // batch.
                    using (BlockReentrancy())
                    {
                        CollectionChanged(this, e);
                    }
                }
                else
                {
                    // Counted so the batch raises its single Reset only when something was
                    // actually held back.
                    suppressedEventCount++;
                }
            }
        }

        protected override long GetKeyForItem(T item)
        {
            // Keys must be unique. KeyedCollection throws on a duplicate key before any event is
            // raised.
            return item.Key;
        }

        protected override void InsertItem(int index, T item)
        {
            // The check comes before the mutation, so a rejected change leaves the collection
            // untouched.
            CheckReentrancy();
            base.InsertItem(index, item);
            OnPropertyChanged(CountString);
            OnPropertyChanged(IndexerName);
            OnCollectionChanged(NotifyCollectionChangedAction.Add, item, index);
        }

        protected override void ClearItems()
        {
            CheckReentrancy();
            base.ClearItems();
            OnPropertyChanged(CountString);
            OnPropertyChanged(IndexerName);
            OnCollectionReset();
        }

        protected override void RemoveItem(int index)
        {
            CheckReentrancy();
            // Captured before removal because the Remove event must carry the removed item.
            T removedItem = Items[index];

            base.RemoveItem(index);

            OnPropertyChanged(CountString);
            OnPropertyChanged(IndexerName);
            OnCollectionChanged(NotifyCollectionChangedAction.Remove, removedItem, index);
        }

        protected override void SetItem(int index, T item)
        {
            CheckReentrancy();
            // Captured before the slot is overwritten so the Replace event can report the old
            // item.
            T originalItem = Items[index];
            base.SetItem(index, item);

            // Count is not raised here because a replacement keeps the size unchanged.
            OnPropertyChanged(IndexerName);
            OnCollectionChanged(NotifyCollectionChangedAction.Replace, originalItem, item, index);
        }

        public void UpdateItemsAndFireReset(Action action)
        {
            try
            {
                // The increment happens inside the try, and the finally below undoes it even when
                // the action throws.
                suppressEvents++;
                try
                {
                    //actual collection update - call an action
                    action();
                }
                finally
                {
                    suppressEvents--;
                }

                // If the action throws, the exception skips this block and the finally discards
                // the count, so no Reset is raised.
                if(suppressedEventCount > 0)
                {
                    OnPropertyChanged(new PropertyChangedEventArgs(CountString));
                    OnPropertyChanged(new PropertyChangedEventArgs(IndexerName));
                    OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                }
            }
            finally
            {
                // Cleared when the outermost batch ends so the next batch starts counting from zero.
                if (suppressEvents <= 0)
                    suppressedEventCount = 0;
            }
        }

        public T Find(Predicate<T> match)
        {
            // Items is a List<T> because no constructor supplies another list, which makes this
            // cast valid. Returns default(T) when nothing matches.
            return ((List<T>)Items).Find(match);
        }

        public List<T> FindAll(Predicate<T> match)
        {
            // Returns a new list, which is empty when nothing matches. Changing it does not affect
            // the collection.
            return ((List<T>)Items).FindAll(match);
        }

        public void Replace(T newObject)
        {
            this.CheckReentrancy();

            long key = GetKeyForItem(newObject);

            // An item with the same key is replaced in place at its current position. Otherwise
            // the new item is appended.
            if (Contains(key))
            {
                T originalObject = this[key];

                // update the item
                int index = this.Items.IndexOf(originalObject);
                // SetItem needs a position, so the key lookup is followed by a linear IndexOf.
                this.SetItem(index, newObject);
            }
            else
            {
                Add(newObject);
            }
        }

        /// <summary>
        /// Adds the elements of the specified collection to the end of the ObservableCollection(Of T).
        /// </summary>
        /// <param name="collection">
        /// The collection whose elements should be added to the end of the ObservableCollection(Of T).
        /// The collection itself cannot be null, but it can contain elements that are null, if type T is a reference type.
        /// </param>
        /// <param name="notificationMode">            
        /// Mode used for notification when AddRange is called.
        /// Reset mode should be used in advanced cases when consumer of collection is known to be able to handle it
        /// (WPF 4.5 ItemsControl for example), otherwise a safe Add mode should be used.
        /// Reset notification allow for better performance when adding large number of items.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// Collection is null.
        /// </exception>
        public void AddRange(IEnumerable<T> collection, NotifyCollectionChangedAction notificationMode = NotifyCollectionChangedAction.Add)
        {
            if (collection == null)
                throw new ArgumentNullException("collection");

            CheckReentrancy();

            // Reset mode inserts through base.InsertItem, which skips the per-item events, and
            // then raises one Reset at the end.
            if (notificationMode == NotifyCollectionChangedAction.Reset)
            {
                foreach (var i in collection)
                {
                    base.InsertItem(Count, i);
                }

                OnPropertyChanged(new PropertyChangedEventArgs(CountString));
                OnPropertyChanged(new PropertyChangedEventArgs(IndexerName));
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

                return;
            }

            // Taken before inserting. For example, adding 2 items to 3 reports them as one block
            // starting at index 3, occupying 3 and 4.
            int startIndex = Count;
            // The input is enumerated only once. A List<T> argument is used as is, so that same
            // instance becomes the event's item list.
            List<T> changedItems = collection is List<T> ? (List<T>)collection : new List<T>(collection);

            // A duplicate key throws partway through the loop. Items inserted before it stay, and
            // no event is raised.
            foreach (var i in changedItems)
            {
                base.InsertItem(Count, i);
            }

            OnPropertyChanged(new PropertyChangedEventArgs(CountString));
            OnPropertyChanged(new PropertyChangedEventArgs(IndexerName));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, changedItems, startIndex));
        }

        /// <summary>
        /// Inserts the elements of a collection into the Collection(Of T) at the specified index.
        /// </summary>
        public void InsertRange(int index, IEnumerable<T> collection)
        {
            if (collection == null)
                throw new ArgumentNullException("collection");

            // Index may equal Count, which appends the items at the end.
            if (index < 0 || index > Items.Count)
                throw new ArgumentOutOfRangeException("index");

            CheckReentrancy();

            List<T> changedItems = collection is List<T> ? (List<T>)collection : new List<T>(collection);

            // Inserting in reverse at one index keeps the input order. For example, a,b,c at 2
            // goes c, then b, then a, ending as a,b,c at 2..4.
            for (int i = changedItems.Count - 1; i >= 0; i--)
            {
                base.InsertItem(index, changedItems[i]);
            }

            OnPropertyChanged(new PropertyChangedEventArgs(CountString));
            OnPropertyChanged(new PropertyChangedEventArgs(IndexerName));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, changedItems, index));
        }

        /// <summary>
        /// Removes the first occurence of each item in the specified collection from the ObservableCollection(Of T).
        /// </summary>
        /// <param name="collection">            
        /// Collection of items to be removed.</param>
        /// <param name="notificationMode">            
        /// Mode used for notification when RemoveRange is called.
        /// Reset mode should be used in advanced cases when consumer of collection is known to be able to handle it
        /// (WPF 4.5 ItemsControl for example), otherwise a safe Remove mode should be used.
        /// Reset notification allow for better performance when removing large number of items.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// Collection is null.
        /// </exception>
        public void RemoveRange(IEnumerable<T> collection, NotifyCollectionChangedAction notificationMode = NotifyCollectionChangedAction.Remove)
        {
            if (collection == null)
                throw new ArgumentNullException("collection");

            CheckReentrancy();

            if (notificationMode == NotifyCollectionChangedAction.Reset)
            {
                // Items that are not present are skipped. The Reset below is raised even when
                // nothing was removed.
                foreach (var i in collection)
                {
                    // IndexOf matches by equality, so only the first occurrence of each item is
                    // removed.
                    var index = IndexOf(i);
                    if (index < 0)
                        continue;

                    base.RemoveItem(index);
                }

                OnPropertyChanged(new PropertyChangedEventArgs(CountString));
                OnPropertyChanged(new PropertyChangedEventArgs(IndexerName));
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

                return;
            }

            List<T> changedItems = new List<T>();
            bool itemRemoved = false;

            foreach (var item in collection)
            {
                if (Items.Contains(item))
                {
                    var index = IndexOf(item);
                    if (index < 0)
                        continue;

                    base.RemoveItem(index);
                    itemRemoved = true;

                    changedItems.Add(item);
                }
            }

            // No events are raised when none of the given items was present.
            if (itemRemoved)
            {
                OnPropertyChanged(new PropertyChangedEventArgs(CountString));
                OnPropertyChanged(new PropertyChangedEventArgs(IndexerName));
                // No index is given because the removed items may have come from positions that
                // are not contiguous.
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, changedItems));
            }
        }

        public void RemoveRangeAt(int index, int count)
        {
            // Index must point at an existing item, even when count is zero.
            if (index < 0 || index >= Items.Count)
                throw new ArgumentOutOfRangeException("index");

            // For example, with 5 items and index 3, at most 2 can be removed.
            if (Items.Count - index < count)
                throw new InvalidOperationException("The given count is greater than the available items in the ObservableCollection(Of T) starting from the specified index");

            CheckReentrancy();

            List<T> changedItems = new List<T>();

            for (int i = 0; i < count; i++)
            {
                // Each removal shifts the next item down into index, so the same slot is read on
                // every pass.
                changedItems.Add(Items[index]);

                base.RemoveItem(index);
            }

            OnPropertyChanged(new PropertyChangedEventArgs(CountString));
            OnPropertyChanged(new PropertyChangedEventArgs(IndexerName));
            // Reported as one contiguous block starting at the original index.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, changedItems, index));
        }

        public void Dispose()
        {
        }
    }
}
