using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using NLog;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Collections
{
    /// <summary>
    /// Read-only window over source indices startIndex up to but not including startIndex + limit.
    /// A local index is the source index minus startIndex. For example, with startIndex 20 and
    /// limit 10, source item 25 is local item 5.
    /// </summary>
    public class EntityCollectionViewWindow<T> : IList, INotifyCollectionChanged, INotifyPropertyChanged, IDisposable where T : class, IKeyedEntity<long>
    {
        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();

        private EntityCollectionView<T> collectionView;
        private int limit;
        private int startIndex;

        public int Limit
        {
            get { return limit; }
            set
            {
                if (limit != value)
                {
                    if (value <= 0)
                    {
                        throw new ArgumentOutOfRangeException("limit must be > 0");
                    }
                }
            }
        }

        public object this[int index]
        {
            get
            {
                // The local index is mapped to the source before the range test, so the test is
                // made against the source's bounds.
                int sourceIndex = LocalIndexToSourceIndex(index);
                if (sourceIndex < 0 || sourceIndex >= collectionView.Count)
                {
                    throw new IndexOutOfRangeException("index");
                }

                return collectionView[sourceIndex];
            }
            set
            {
                throw new NotSupportedException("collection is read only");
            }
        }

        public bool IsFixedSize => false;
        public bool IsReadOnly => true;

        public int Count
        {
            get
            {
                // The window shrinks when the source ends before the page does. For example, with
                // startIndex 20, limit 10 and 25 source items, Count is 5.
                return Math.Max(0, Math.Min(GetEndIndex(), collectionView.Count) - startIndex);
            }
        }

        public bool IsSynchronized => false;

        public object SyncRoot => null;

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        bool isDisposed = false;


        /// <summary>
        /// Initializes a new instance of the <see cref="EntityCollectionViewWindow{T}" /> class.
        /// </summary>
        /// <param name="collectionView">Entity collection view.</param>
        /// <param name="limit">Number of items in the window.</param>
        /// <param name="startIndex">Index of the first source item in the window.</param>
        public EntityCollectionViewWindow(EntityCollectionView<T> collectionView, int limit, int startIndex)
        {
            // The source is required, because every member reads through it.
            if(collectionView == null)
                throw new ArgumentNullException("collectionView");

            this.limit = limit;
            this.startIndex = startIndex;
            this.collectionView = collectionView;
            // The source holds this handler until Dispose is called, which keeps the window
            // reachable for as long as the source lives.
            this.collectionView.CollectionChanged += collectionView_CollectionChanged;

            if(logger.IsTraceEnabled) logger.Trace($"EntityCollectionViewWindow(limit: {limit}, startIndex:{startIndex}) ctor");
        }


        /// <summary>
        /// Turns each source change into events phrased in window-local indices, so a listener only
        /// ever sees changes to the visible page. A call after Dispose throws, because it means the
        /// source still holds this handler.
        /// </summary>
        private void collectionView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (isDisposed)
                throw new ObjectDisposedException("This CollectionViewwindow has been disposed. Ensure all events are correctly disconected!");

            // With the window starting past the end of the source, no local index maps to an
            // existing item. A Reset is the only event that stays consistent here.
            if (startIndex >= collectionView.Count)
            {
                // page offset is greater than the collection count
                // accessing the collection could throw an InvalidOperationException
                // the update needs to be sent via a reset
                logger.Trace("StartIndex '{0}' overflows the collection count '{1}'", startIndex, collectionView.Count);
                NotifyCollectionReset();
                return;
            }

            logger.Trace("Performing Action {0}'", e.Action);
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    logger.Trace("Removing index [{0}]", e.OldStartingIndex);
                    RemoveItems(e.OldStartingIndex, e.OldItems);
                    break;
                case NotifyCollectionChangedAction.Replace:
                    logger.Trace("Replacing {0} items starting on index [{1}]", e.NewItems.Count, e.OldStartingIndex);
                    ReplaceItems(e.OldItems, e.NewItems, e.OldStartingIndex);
                    break;
                case NotifyCollectionChangedAction.Add:
                    logger.Trace("Adding {0} items starting on index [{1}]", e.NewItems.Count, e.NewStartingIndex);
                    AddItems(e.NewItems, e.NewStartingIndex);
                    break;
                case NotifyCollectionChangedAction.Move:
                    logger.Trace("Moving items from index [{0}] to index [{1}]", e.OldStartingIndex, e.NewStartingIndex);
                    MoveItems(e.OldItems ?? e.NewItems, e.OldStartingIndex, e.NewStartingIndex);
                    break;
                case NotifyCollectionChangedAction.Reset:
                default:
                    NotifyCollectionReset();
                    break;
            }

            logger.Trace("Action {0} performed", e.Action);
        }

        private void NotifyCollectionReset()
        {
            // "Item[]" is the property name that binding engines watch for indexer changes, so
            // bound indexer values are refreshed as well as the list.
            NotifyOfPropertyChange("Item[]");
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void AddItems(IList newItems, int newStartingIndex)
        {
            if (logger.IsTraceEnabled)logger.Trace("AddItems({0} items, newStartingIndex: {1}) Begin", newItems?.Count, newStartingIndex);

            if (newItems == null)
                throw new ArgumentNullException("newItems");

            if (newItems.Count == 0)
                return;

            var sourceStartIndex = newStartingIndex;
            var sourceEndIndex = newStartingIndex + newItems.Count - 1;
            // An addition at or after the end index shifts nothing inside the window, so no event
            // is raised.
            if (newStartingIndex >= GetEndIndex())
            {
                if(logger.IsTraceEnabled)logger.Trace("NewStartingIndex {0} >= EndIndex {1}. Skipping addition", newStartingIndex, GetEndIndex());
                return;
            }

            var itemsToAdd = new List<Tuple<object, int>>();
            var itemsToRemove = new List<Tuple<object, int>>();
            int idx = -1;
            while ((++idx) < newItems.Count)
            {
                var localIdx = idx + newStartingIndex;
                var newLocalIndex = SourceIndexToLocalIndex(localIdx);
                if (logger.IsTraceEnabled)logger.Trace("SourceIdx {0} = localIdx {1}", localIdx, newLocalIndex);

                // Items later in the same batch have higher source indices, so once one item lands
                // past the window, none of the rest can land inside it.
                if (newLocalIndex >= limit)
                {
                    // index is beyond window limit
                    // no more item can be added by this single operation
                    break;
                }
                else if (newLocalIndex < 0)
                {
                    if (logger.IsTraceEnabled)logger.Trace("localIdx {0} is before window", newLocalIndex);

                    // emulate splitting the new added items
                    // so that only those visible in the current windows is shown
                    // removal indexes are added to a separate collection
                    // Handle out-of-window addition safely
                    if(startIndex < 0 || startIndex + itemsToAdd.Count >= collectionView.Count)
                    {
                        logger.Warn("AddItems encountered invalid startIndex {0} for collection count {1}. Resetting window.", startIndex, collectionView.Count);
                        NotifyCollectionReset();
                        return;
                    }
                    // An insertion before the window shifts every visible item one place to the
                    // right. Each such insertion brings one more item into the page, read in order
                    // from startIndex. It is read from the source after the insertion has already happened.
                    itemsToAdd.Add(new Tuple<object, int>(collectionView[startIndex + itemsToAdd.Count], 0));
                }
                else
                {
                    if(logger.IsTraceEnabled)logger.Trace("localIdx {0} is within window", newLocalIndex);

                    itemsToAdd.Add(new Tuple<object, int>(newItems[idx], newLocalIndex));
                }

                // collection can be smaller than the window
                // no need to ignore it
                // The items pushed out of the page now follow the end index, or the inserted
                // batch when it reaches past the window.
                if (Math.Max(GetEndIndex(), sourceEndIndex + 1) + itemsToRemove.Count < collectionView.Count)
                {
                    if(logger.IsTraceEnabled)logger.Trace("removing tail item at index {0}", GetEndIndex());
                    itemsToRemove.Add(new Tuple<object, int>(collectionView[Math.Max(GetEndIndex(), sourceEndIndex + 1) + itemsToRemove.Count], limit));
                }
            }

            if(logger.IsTraceEnabled)logger.Trace("ItemsToRemove: {0}; ItemsToAdd: {1}", itemsToRemove.Count, itemsToAdd.Count);
            // The tail removal is raised before the addition, so a listener that applies events in
            // order trims the page before inserting into it.
            if (itemsToRemove.Any())
            {
                // data to be removed belongs to the window
                var startRemoveIndex = limit - itemsToRemove.Count;

                if(logger.IsTraceEnabled)logger.Trace("signalling removal of item(s) starting at index: {0}", startRemoveIndex);
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, itemsToRemove.Select(i => i.Item1).ToList(), startRemoveIndex));
            }

            if (itemsToAdd.Any())
            {
                if(logger.IsTraceEnabled)logger.Trace("signalling addition of item(s) starting at index: {0}", itemsToAdd[0].Item2);
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, itemsToAdd.Select(i => i.Item1).ToList(), itemsToAdd[0].Item2));
            }

            NotifyOfPropertyChange("Item[]");
            logger.Trace("AddItems() completed");
        }

        private void RemoveItems(int oldStartingIndex, IList oldItems)
        {
            if(oldItems == null)
                throw new ArgumentNullException("oldItems");

            if(oldItems.Count == 0)
                return;

            if(logger.IsTraceEnabled)logger.Trace("RemoveItems({0} items, oldStartingIndex: {1}) Begin", oldItems?.Count, oldStartingIndex);

            var sourceStartIndex = oldStartingIndex;
            var sourceEndIndex = oldStartingIndex + oldItems.Count - 1;
            // A removal at or after the end index leaves the visible items unchanged.
            if (sourceStartIndex >= GetEndIndex())
            {
                if(logger.IsTraceEnabled)logger.Trace("sourceStartIndex {0} >= EndIndex {1}. Skipping removal", sourceStartIndex, GetEndIndex());
                return;
            }

            var itemsToAdd = new List<Tuple<object, int>>();
            var itemsToRemove = new List<Tuple<object, int>>();
            int idx = -1;
            while ((++idx) < oldItems.Count)
            {
                var localIdx = idx + oldStartingIndex;
                var oldLocalIndex = SourceIndexToLocalIndex(localIdx);
                if (logger.IsTraceEnabled)logger.Trace("SourceIdx {0} = localIdx {1}", localIdx, oldLocalIndex);

                // Items later in the batch have higher source indices, so nothing after this one
                // can be visible either.
                if (oldLocalIndex >= limit)
                {
                    // index is beyond window limit
                    // element removed from a index greater than
                    // the visible range
                    // nothing to do
                    logger.Trace("Removal occurred beyond window bounds. nothing to do");
                    break;
                }
                else if (oldLocalIndex < 0)
                {
                    if(logger.IsTraceEnabled)logger.Trace("localIdx {0} is before window", oldLocalIndex);

                    // emulate splitting the removal
                    // so that only those visible in the current windows is removed
                    // new added indexes are added to a separate collection
                    // Handle removal before window safely
                    if(startIndex < 0 || startIndex >= collectionView.Count)
                    {
                        logger.Warn("RemoveItems encountered invalid startIndex {0} for collection count {1}. Resetting window.", startIndex, collectionView.Count);
                        NotifyCollectionReset();
                        return;
                    }
                    // A removal before the window shifts the page one place to the left. The item
                    // that left the front of the page, now just before startIndex in the source,
                    // is reported as removed.
                    itemsToRemove.Add(new Tuple<object, int>(collectionView[startIndex - Math.Min(oldItems.Count, startIndex - oldStartingIndex) + itemsToRemove.Count], 0));
                }
                else
                {
                    if(logger.IsTraceEnabled)logger.Trace("localIdx {0} is within window", oldLocalIndex);

                    // index is within the window
                    var remoteOldItem = oldItems[idx];
                    // notify removal
                    itemsToRemove.Add(new Tuple<object, int>(remoteOldItem, oldLocalIndex));
                }

                // collection can be smaller than the window
                // no need to ignore it
                var sourceEndIdx = GetEndIndex();
                var endIdx = sourceEndIdx - 1;
                if (endIdx < collectionView.Count)
                {
                    if(logger.IsTraceEnabled)logger.Trace("Appending item to fill last index at {0}", GetEndIndex());
                    int tailIndex = GetEndIndex() - Math.Min(oldItems.Count, GetEndIndex() - oldStartingIndex) + itemsToAdd.Count;
                    // A source shorter than the window has no item at the tail position, so
                    // nothing is appended.
                    if (tailIndex >= 0 && tailIndex < collectionView.Count)
                    {
                        itemsToAdd.Add(new Tuple<object, int>(collectionView[tailIndex], limit - 1));
                    }
                }
            }

            if (itemsToRemove.Any())
            {
                // data to be removed belongs to the window
                var startRemoveIndex = itemsToRemove[0].Item2;

                if(logger.IsTraceEnabled)logger.Trace("signalling removal of item(s) starting at index: {0}", startRemoveIndex);
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, itemsToRemove.Select(i => i.Item1).ToList(), startRemoveIndex));
            }

            if (itemsToAdd.Any())
            {
                // Appended items are placed so they end at the page's last slot. For example, with
                // limit 10 and 1 removal, the Add event is raised at local index 9.
                var startAddIndex = limit - itemsToRemove.Count;

                if(logger.IsTraceEnabled)logger.Trace("signalling addition of item(s) starting at index: {0}", startAddIndex);
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, itemsToAdd.Select(i => i.Item1).ToList(), startAddIndex));
            }
        }

        private void ReplaceItems(IList oldItems, IList newItems, int oldStartingIndex)
        {
            if (oldItems == null)
                throw new ArgumentNullException("oldItems");
            if (newItems == null)
                throw new ArgumentNullException("newItems");

            // A Replace whose old and new item counts differ cannot be expressed as a one-to-one
            // swap, so it is dropped.
            if(oldItems.Count != newItems.Count)
                return; // ignore unsupported scenario

            var sourceStartIndex = oldStartingIndex;
            var sourceEndIndex = oldStartingIndex + oldItems.Count - 1;
            // Only the first and the last replaced index are tested against the window.
            if (!IsSourceIndexInWindow(oldStartingIndex) && !IsSourceIndexInWindow(sourceEndIndex))
            {
                // both replaces affected indexes are not visible
                // no need to update
                return;
            }
            
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, newItems, oldItems, SourceIndexToLocalIndex(oldStartingIndex)));
        }

        private void MoveItems(IList items, int oldIndex, int newIndex)
        {
            if (items == null)
                throw new ArgumentNullException("items");
            if (!IsSourceIndexInWindow(oldIndex) && !IsSourceIndexInWindow(newIndex))
            {
                // nothing visible to the user
                // just ignore the call
                return;
            }
        }

        private bool IsSourceIndexInWindow(int index)
        {
            // The start bound is inclusive and the end bound is exclusive, matching GetEndIndex().
            if (index < startIndex || index >= GetEndIndex())
                return false;

            return true;
        }

        private int SourceIndexToLocalIndex(int sourceIndex)
        {
            return (sourceIndex - startIndex);
        }

        private int LocalIndexToSourceIndex(int localIndex)
        {
            return localIndex + startIndex;
        }

        private int GetEndIndex()
        {
            return this.startIndex + this.limit;
        }

        public virtual void NotifyOfPropertyChange([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        //
        // Summary:
        //     Adds an item to the System.Collections.IList.
        //
        // Parameters:
        //   value:
        //     The object to add to the System.Collections.IList.
        //
        // Returns:
        //     The position into which the new element was inserted, or -1 to indicate that
        //     the item was not inserted into the collection.
        public int Add(object value)
        {
            throw new NotSupportedException("The collection is read only.");
        }

        //
        // Summary:
        //     Removes all items from the System.Collections.IList.
        public void Clear()
        {
            throw new NotSupportedException("The collection is read only.");
        }

        //
        // Summary:
        //     Determines whether the System.Collections.IList contains a specific value.
        //
        // Parameters:
        //   value:
        //     The object to locate in the System.Collections.IList.
        //
        // Returns:
        //     true if the System.Object is found in the System.Collections.IList; otherwise,
        //     false.
        public bool Contains(object value)
        {
            // The scan is limited to the visible slice, so a value present only outside the page
            // returns false.
            for (int i = startIndex; i < GetEndIndex() && i < collectionView.Count; i++)
            {
                if (object.Equals(collectionView[i], value))
                    return true;
            }
            return false;
        }

        //
        // Summary:
        //     Copies the elements of the System.Collections.ICollection to an System.Array,
        //     starting at a particular System.Array index.
        //
        // Parameters:
        //   array:
        //     The one-dimensional System.Array that is the destination of the elements copied
        //     from System.Collections.ICollection. The System.Array must have zero-based indexing.
        //
        //   index:
        //     The zero-based index in array at which copying begins.
        //
        // Exceptions:
        //   T:System.ArgumentNullException:
        //     array is null.
        //
        //   T:System.ArgumentOutOfRangeException:
        //     index is less than zero.
        //
        //   T:System.ArgumentException:
        //     index is equal to or greater than the length of array.-or- The number of elements
        //     in the source System.Collections.ICollection is greater than the available space
        //     from index to the end of the destination array.-or- Type System.Collections.ICollection::SourceType
        //     cannot be cast automatically to the type of the destination array.
        public void CopyTo(Array array, int index)
        {
            if (index < 0)
                throw new ArgumentOutOfRangeException("index", "'index' can not be a negative value.");

            // The check uses Count, so only the visible items need room in the destination array,
            // not the whole source.
            if (Count > array.Length - index)
                throw new ArgumentOutOfRangeException("index", "The number of elements in the source collection is greater than the available space from index to the end of the destination array.");

            // Enumeration is used here, so null entries are skipped and leave their destination
            // slots untouched at the end.
            foreach (var i in this)
            {
                array.SetValue(i, index++);
            }
        }

        //
        // Summary:
        //     Returns an enumerator that iterates through a collection.
        //
        // Returns:
        //     An System.Collections.IEnumerator object that can be used to iterate through
        //     the collection.
        public IEnumerator GetEnumerator()
        {

            // The source enumerator is advanced startIndex + 1 times, so Current is the item at
            // startIndex before the first yield.
            var collectionViewEnumerator = collectionView.GetEnumerator();
            var itemCount = collectionView.Count;
            if(logger.IsTraceEnabled)logger.Trace("GetEnumerator() Begin. ItemCount: {0}, GetEndIndex: {1}", itemCount, GetEndIndex());
            var idx = -1;
            //move the collection viewEnumerator to the starting point
            while (idx < startIndex)
            {
                collectionViewEnumerator.MoveNext();
                idx++;
            }

            if(logger.IsTraceEnabled)logger.Trace("idx starting at: {0}", idx);
            //read data up to the end of window
            for (var i = idx; i < GetEndIndex() && i < itemCount; i++)
            {
                var val = collectionViewEnumerator.Current;
                // Null source entries are skipped, so the number of items enumerated can be
                // smaller than Count.
                if(val != null)
                    yield return val;
                collectionViewEnumerator.MoveNext();
            }
        }

        //
        // Summary:
        //     Determines the index of a specific item in the System.Collections.IList.
        //
        // Parameters:
        //   value:
        //     The object to locate in the System.Collections.IList.
        //
        // Returns:
        //     The index of value if found in the list; otherwise, -1.
        public int IndexOf(object value)
        {
            for (int i = startIndex; i < GetEndIndex() && i < collectionView.Count; i++)
            {
                // A match is returned as a window-local index, not as a source index.
                if (object.Equals(collectionView[i], value))
                    return SourceIndexToLocalIndex(i);
            }
            return -1;
        }

        //
        // Summary:
        //     Inserts an item to the System.Collections.IList at the specified index.
        //
        // Parameters:
        //   index:
        //     The zero-based index at which value should be inserted.
        //
        //   value:
        //     The object to insert into the System.Collections.IList.
        //
        // Exceptions:
        //   T:System.ArgumentOutOfRangeException:
        //     index is not a valid index in the System.Collections.IList.
        //
        //   T:System.NullReferenceException:
        //     value is null reference in the System.Collections.IList.
        public void Insert(int index, object value)
        {
            throw new NotSupportedException("The collection is read only.");
        }

        //
        // Summary:
        //     Removes the first occurrence of a specific object from the System.Collections.IList.
        //
        // Parameters:
        //   value:
        //     The object to remove from the System.Collections.IList.
        //
        // Exceptions:
        //   T:System.ArgumentNullException:
        //     value is null reference in the System.Collections.IList.
        public void Remove(object value)
        {
            throw new NotSupportedException("The collection is read only.");
        }

        //
        // Summary:
        //     Removes the System.Collections.IList item at the specified index.
        //
        // Parameters:
        //   index:
        //     The zero-based index of the item to remove.
        //
        // Exceptions:
        //   T:System.ArgumentOutOfRangeException:
        //     index is not a valid index in the System.Collections.IList.
        public void RemoveAt(int index)
        {
            throw new NotSupportedException("The collection is read only.");
        }




        public void Dispose()
        {
            // Unsubscribing and dropping the reference lets a second call skip straight to setting
            // the flag.
            if (collectionView != null)
            {
                collectionView.CollectionChanged -= collectionView_CollectionChanged;
                collectionView = null;
            }
            // The flag makes any event still delivered afterwards fail loudly instead of raising
            // events from a detached window.
            isDisposed = true;
        }
    }
}
