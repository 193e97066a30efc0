/*
 * Presents a read-only slice of an EntityCollectionView<T> as a non-generic IList: at most Limit
 * items, starting at a fixed wrapped index, with collection and property change events. Reads pass
 * straight through: a window position becomes a wrapped index by adding the start offset, and the
 * wrapped view's indexer and enumerator supply the items. The constructor subscribes to the
 * wrapped view's CollectionChanged event. Adds, removes and replaces there are turned into
 * window-relative Remove, Add or Replace events, so a bound listener sees items slide in and out
 * of the window, and a reset is passed on as a Reset. Dispose detaches that subscription.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Collections.Specialized;
using NLog;

namespace Nordetia.Core.Collections
{
    /// <summary>
    /// The window covers wrapped indices _start through _start + _size - 1, and Scale and Translate
    /// convert between the two index spaces. Example: with start 10 and limit 5, the window shows
    /// wrapped items 10 to 14 as positions 0 to 4.
    /// </summary>
    public class EntityCollectionViewWindow<T> : IList, INotifyCollectionChanged, INotifyPropertyChanged, IDisposable where T : class, Repository.Models.IKeyedEntity<long>
    {
        #region Logger

        /// <summary>
        /// Every trace call below is guarded by IsTraceEnabled, so the interpolated strings are
        /// only built when tracing is on.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Private Variables

        /// <summary>
        /// Source of all items and change events. The subscription added in the constructor is
        /// removed, and this reference cleared, in Dispose.
        /// </summary>
        private EntityCollectionView<T> _wrappedCollectionView;

        // Backing Field for Disposed Property
        private bool _isDisposed = false;

        /// <summary>
        /// The maximum number of items that's allowed.
        /// </summary>
        private int _size;

        /// <summary>
        /// The index to where it starts.
        /// </summary>
        private int _start;

        #endregion

        #region Public Properties

        /// <summary>
        /// Changing the limit moves the window end, so the whole window is reported as reset rather
        /// than as item-level changes.
        /// </summary>
        public int Limit
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _size;

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // Setting the current value does nothing, so neither the range check nor the reset
                // happens.
                if (_size != value)
                {
                    if (value <= 0)
                    {
                        throw new ArgumentOutOfRangeException(nameof(value));
                    }

                    _size = value;
                    // OnReset raises PropertyChanged for Count first, then a Reset
                    // CollectionChanged, so listeners re-read the whole window.
                    OnReset();
                }
            }
        }
        #endregion

        #region IList Interface Implementation

        /// <summary>
        /// Adds the start offset and reads from the wrapped view; for example, with start 10,
        /// this[3] returns wrapped item 13. Assigning throws, since the window is read only.
        /// </summary>
        public object this[int index]
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Translate the index
                int idx = Translate(index);

                // Check if we are out of bounds
                if (idx < 0 || idx > _wrappedCollectionView.Count)
                {
                    throw new IndexOutOfRangeException("index");
                }

                object item = _wrappedCollectionView[idx];

                return item;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                throw new System.NotSupportedException();
            }
        }

        /// <summary>
        /// Is a fixed size.
        /// </summary>
        public bool IsFixedSize
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => false;
        }

        /// <summary>
        /// Is read only.
        /// </summary>
        public bool IsReadOnly
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => true;
        }

        /// <summary>
        /// Count of items in the collection
        /// </summary>
        public int Count
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Clamps the window end to the wrapped count, then subtracts the start. With start
                // 10, limit 5 and 12 wrapped items this is min(15, 12) - 10 = 2, and a start past
                // the end gives 0 rather than a negative count.
                int count = Math.Max(0, Math.Min(Translate(_size), _wrappedCollectionView.Count) - _start);

                return count;
            }
        }

        /// <summary>
        /// Is this class synchronized.
        /// </summary>
        public bool IsSynchronized
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => false;
        }

        /// <summary>
        /// SyncRoot
        /// </summary>
        public object SyncRoot
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => null;
        }
        #endregion

        #region INotifyCollectionChanged Interface Implementation

        /// <summary>
        /// Raised when the collection changes.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        #endregion

        #region INotifyPropertyChanged

        /// <summary>
        /// Raised when the property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Constructors
        /// <summary>
        /// Stores limit and start as given and subscribes to the wrapped view, so the instance
        /// stays attached until Dispose; only a null view is rejected.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public EntityCollectionViewWindow(EntityCollectionView<T> collectionView, int limit, int startIndex)
        {
            if (collectionView == null)
            {
                throw new ArgumentNullException(nameof(collectionView));
            }

            _size = limit;
            _start = startIndex;
            _wrappedCollectionView = collectionView;
            _wrappedCollectionView.CollectionChanged += WrappedCollectionView_CollectionChanged;

            if (Logger.IsTraceEnabled) Logger.Trace($"Limit: {limit}, Start Index: {startIndex}");
        }
        #endregion

        #region Event Handlers
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WrappedCollectionView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Guards against a notification arriving after Dispose, when the wrapped reference has
            // already been cleared.
            if (_isDisposed) throw new ObjectDisposedException($"{nameof(EntityCollectionViewWindow<T>)}");

            // When the start lies beyond the wrapped view the window is empty, so the change is
            // dropped without any event; a start equal to Count still goes on to the handlers.
            if (_start > _wrappedCollectionView.Count)
            {
                if (Logger.IsTraceEnabled) Logger.Trace($"StartingIndex ({_start}) is greater than Count ({_wrappedCollectionView.Count})");
                return;
            }

            if (Logger.IsTraceEnabled) Logger.Trace($"Collection NotifyCollectionChangedAction: {e.Action}");

            // Each action maps to a handler that computes window-relative events; Reset and any
            // unrecognised action fall through to OnReset.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    {
                        if (Logger.IsTraceEnabled) Logger.Trace($"Removing ({e.OldStartingIndex}) Elements");
                        OnItemsRemoved(e.OldStartingIndex, e.OldItems);
                        break;
                    }
                case NotifyCollectionChangedAction.Replace:
                    {
                        if (Logger.IsTraceEnabled) Logger.Trace($"Replacing {e.NewItems.Count} ({e.OldStartingIndex}) Elements");
                        OnItemsReplaced(e.OldItems, e.NewItems, e.OldStartingIndex);
                        break;
                    }
                case NotifyCollectionChangedAction.Add:
                    {
                        if (Logger.IsTraceEnabled) Logger.Trace($"Adding {e.NewItems.Count} ({e.NewStartingIndex}) Elements");
                        OnItemsAdded(e.NewItems, e.NewStartingIndex);
                        break;
                    }
                case NotifyCollectionChangedAction.Move:
                    {
                        if (Logger.IsTraceEnabled) Logger.Trace($"Moving ({e.OldStartingIndex}) to ({e.NewStartingIndex})");
                        // A Move may carry its items in OldItems or NewItems, so whichever is
                        // non-null is passed on.
                        OnItemsMoved(e.OldItems ?? e.NewItems, e.OldStartingIndex, e.NewStartingIndex);
                        break;
                    }
                case NotifyCollectionChangedAction.Reset:
                default:
                    {
                        OnReset();
                        break;
                    }
            }

            if (Logger.IsTraceEnabled) Logger.Trace($"CollectionChanged Action: {e.Action}");
        }
        #endregion

        #region Other Event handlers
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnReset()
        {
            NotifyOfPropertyChange(nameof(Count));

            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Turns an insertion into the wrapped view into at most one Remove and one Add on the
        /// window. An insertion shifts later items right. For each inserted item, one item may fall
        /// off the window end, which becomes the Remove. One item also enters at the inserted
        /// position, or at position 0 for inserts before the start, which becomes the Add. Items
        /// are read from the wrapped view as it stands after the insertion.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnItemsAdded(IList items, int index)
        {
            if (Logger.IsTraceEnabled) Logger.Trace($"ItemsCount: {items?.Count}, Index: {index}");

            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            // An empty insertion shifts nothing, so no events are raised.
            if (items.Count == 0)
            {
                return;
            }

            //
            // Where it is happening.
            //

            int min = index;
            // max is the wrapped index of the last inserted item; it locates the displaced items
            // below.
            int max = index + items.Count - 1;

            //
            // If we are all the way at the end passed our visibility window, no point in sending an event.
            //

            if (index >= Translate(_size))
            {
                if (Logger.IsTraceEnabled) Logger.Trace($"Index {index} is greater than Nice {Translate(_size)}");
            }

            //
            // Determine how things will look in the new space.
            //

            else
            {
                // Each tuple pairs an item with the window position it is reported at.
                List<Tuple<object, int>> added = new List<Tuple<object, int>>();
                List<Tuple<object, int>> removed = new List<Tuple<object, int>>();

                //
                // Figure out our added items.
                //

                for (int i = -1; ++i < items.Count;)
                {
                    int what = index + i;
                    // where is this inserted item's window position, negative when it lands before
                    // the start.
                    int where = Scale(what);

                    if (Logger.IsTraceEnabled) Logger.Trace($"What: {what}, Where: {where}");

                    // Once an inserted item lands at or past the window end, later ones do too, so
                    // the loop stops. For example, with start 10 and limit 5, three items inserted
                    // at 13 get positions 3, 4 and 5, and the third is dropped.
                    if (where >= _size)
                    {
                        break;
                    }
                    else if (where < 0)
                    {
                        if (Logger.IsTraceEnabled) Logger.Trace($"Inserting the Final See Item {where}");
                        // An insert before the start pushes one earlier item into the front of the
                        // window per inserted item. After the insertion these sit at wrapped
                        // _start, _start + 1 and so on, and each is reported at position 0.
                        // Example: with start 10, one item inserted at 5 moves the former item 9
                        // to index 10, which becomes the new first item.
                        added.Add(new Tuple<object, int>(_wrappedCollectionView[_start + added.Count], 0));
                    }
                    else
                    {
                        if (Logger.IsTraceEnabled) Logger.Trace($"Inserting Item {where}");
                        // Inside the window the inserted item itself is reported, at its own
                        // position.
                        added.Add(new Tuple<object, int>(items[i], where));
                    }

                    // Only report a displaced tail item when one exists past the window end; if
                    // the wrapped view is shorter, nothing falls off. The displaced items follow
                    // the window end, or the inserted block when it reaches past the window.
                    if (Math.Max(Translate(_size), max + 1) + i < _wrappedCollectionView.Count)
                    {
                        if (Logger.IsTraceEnabled) Logger.Trace($"Removing Last Item ({Math.Max(Translate(_size), max + 1) + i})");
                        // Example: with start 10 and limit 5, two items are inserted at 12 into a
                        // view now holding 20. The displaced items are wrapped 15 and 16, formerly
                        // 13 and 14, which had been window positions 3 and 4.
                        removed.Add(new Tuple<object, int>(_wrappedCollectionView[Math.Max(Translate(_size), max + 1) + i], _size));
                    }
                }

                if (Logger.IsTraceEnabled) Logger.Trace($"Removed Count: {removed.Count}, Added Count: {added.Count}");

                //
                // Remove items so we have space to add more.
                // 

                if (removed.Any())
                {
                    //
                    // By how much is it shifting
                    //

                    int delta = _size - removed.Count;

                    // delta is the position of the first displaced item, since these were the last
                    // removed.Count positions of a full window; in the example above this is 5 - 2
                    // = 3.
                    if (Logger.IsTraceEnabled) Logger.Trace($"Removed: {delta}");

                    //
                    // First notify by removing the items we're going to add again.
                    //

                    CollectionChanged?.Invoke(
                        this,
                        new NotifyCollectionChangedEventArgs(
                            NotifyCollectionChangedAction.Remove,
                            removed.Select(i => i.Item1).ToList(),
                            delta
                        )
                    );
                }

                //
                // Notify to add them.
                //

                if (added.Any())
                {
                    // The Add is raised after the Remove, so the displaced tail is taken out
                    // before the new items are put in; in the example it inserts two items at
                    // position 2.
                    if (Logger.IsTraceEnabled) Logger.Trace($"Added: {added[0].Item2}");

                    CollectionChanged?.Invoke(
                        this,
                        new NotifyCollectionChangedEventArgs(
                            NotifyCollectionChangedAction.Add,
                            added.Select(i => i.Item1).ToList(),
                            added[0].Item2
                        )
                    );
                }

                //
                // Because the count likely changed as well.
                //

                NotifyOfPropertyChange(nameof(Count));

                if (Logger.IsTraceEnabled) Logger.Trace("Done.");
            }
        }

        /// <summary>
        /// Turns a removal from the wrapped view into at most one Remove and one Add on the window.
        /// Each removed item inside the window is reported removed. For a removal before the start,
        /// each item that slid out past the start is reported instead. For each of these, an item
        /// from beyond the old window end slides in at the tail.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnItemsRemoved(int index, IList items)
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            // An empty removal shifts nothing, so no events are raised.
            if (items.Count == 0)
            {
                return;
            }

            if (Logger.IsTraceEnabled) Logger.Trace($"ItemsCount: {items?.Count}, Index: {index}");


            //
            // Where it is happening.
            //

            int min = index;
            int max = index + items.Count - 1;

            //
            // If we are all the way at the end, no point in sending an event.
            //


            if (min >= Translate(_size))
            {
                if (Logger.IsTraceEnabled) Logger.Trace($"Min {min} is greater than Next {Translate(_size)}");
            }
            //
            // Determine how things will look in the new space.
            //
            else
            {
                List<Tuple<object, int>> removed = new List<Tuple<object, int>>();
                List<Tuple<object, int>> unshifted = new List<Tuple<object, int>>();

                //
                // Determine where we are going to be removing.
                //

                for (int i = -1; ++i < items.Count;)
                {
                    int what = index + i;
                    // where is this removed item's former window position, negative when it lay
                    // before the start.
                    int where = Scale(what);

                    if (Logger.IsTraceEnabled) Logger.Trace($"What: {what}, Where: {where}");

                    // A removed item at or past the window end left no visible gap, and neither do
                    // those after it, so the loop stops there.
                    if (where >= _size)
                    {
                        if (Logger.IsTraceEnabled) Logger.Trace($"Where {where} out of range.");
                        break;
                    }

                    else if (where < 0)
                    {
                        if (Logger.IsTraceEnabled) Logger.Trace($"Inserting the Final See Item {where}");

                        // For a removal before the start, the items that left the front now sit
                        // just below _start. Example: with start 10 and one item removed at 5, the
                        // former item 10 is now at wrapped 10 - min(1, 10 - 5) + 0 = 9, and it is
                        // reported removed at position 0.
                        removed.Add(new Tuple<object, int>(_wrappedCollectionView[_start - Math.Min(items.Count, _start - index) + i], 0));
                    }
                    else
                    {
                        if (Logger.IsTraceEnabled) Logger.Trace($"Inserting Item {where}");

                        removed.Add(new Tuple<object, int>(items[i], where));
                    }

                    // A replacement for the tail exists only if the wrapped view still reaches
                    // index Translate(_size) - 1 - i. Raising i walks backwards from the window
                    // end, and Insert(0, ...) keeps the list in ascending order. With start 10 and
                    // limit 5, i = 0 then 1 take wrapped 14 then 13, giving [13, 14].
                    if (Translate(_size) - i <= _wrappedCollectionView.Count)
                    {
                        if (Logger.IsTraceEnabled) Logger.Trace($"Unshifting Item at Index {Translate(_size) - 1 - i}");

                        unshifted.Insert(0, new Tuple<object, int>(_wrappedCollectionView[Translate(_size) - 1 - i], _size - 1/* Unshifted index is one without the unshifting */));
                    }
                }

                //
                // Remove our items first.
                //

                if (removed.Any())
                {
                    if (Logger.IsTraceEnabled) Logger.Trace($"Removed: {removed[0].Item2}");

                    CollectionChanged?.Invoke(
                        this,
                        new NotifyCollectionChangedEventArgs(
                            NotifyCollectionChangedAction.Remove,
                            removed.Select(i => i.Item1).ToList(),
                            removed[0].Item2
                        )
                    );
                }

                //
                // Unshift more items from the buffer so we can see additional elements.
                //

                if (unshifted.Any())
                {
                    // Tail items go after the surviving items, which end at _size - removed.Count.
                    // Example: with start 10 and limit 5, one item removed at 12 yields a Remove
                    // at 2 and then an Add of the new wrapped item 14 at position 4.
                    int index_2 = _size - removed.Count;

                    if (Logger.IsTraceEnabled) Logger.Trace($"Unshifted: {index_2}");

                    CollectionChanged?.Invoke(
                        this,
                        new NotifyCollectionChangedEventArgs(
                            NotifyCollectionChangedAction.Add,
                            unshifted.Select(i => i.Item1).ToList(),
                            index_2
                        )
                    );
                }

                // Count drops when the wrapped view had too few items left to refill the tail.
                NotifyOfPropertyChange(nameof(Count));
            }
        }

        /// <summary>
        /// Passes a same-size replacement on as one Replace event at the window position of its
        /// first item; a replacement whose old and new counts differ raises no event.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnItemsReplaced(IList old_items, IList new_items, int index)
        {
            if (old_items == null)
            {
                throw new ArgumentNullException(nameof(old_items));
            }

            if (new_items == null)
            {
                throw new ArgumentNullException(nameof(new_items));
            }

            if (old_items.Count != new_items.Count)
            {
                return;
            }

            //
            // Where it is happening.
            //

            int min = index;
            int max = index + new_items.Count - 1;

            //
            // If its not even visible, dont bother sending the event
            //

            if (!IsVisible(index) && !IsVisible(max))
            {
                return;
            }

            CollectionChanged?.Invoke(
                this,
                new NotifyCollectionChangedEventArgs(
                    NotifyCollectionChangedAction.Replace,
                    new_items,
                    old_items,
                    Scale(index)
                )
            );
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnItemsMoved(IList items, int oldIndex, int newIndex)
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }
        }
        #endregion

        #region View Utility Methods

        /// <summary>
        /// Test if the item at Index in unsorrounded collection will be visible.
        /// </summary>
        /// <param name="index">The unsourounded index.</param>
        /// <returns>True if visible / False if not.</returns>
        private bool IsVisible(int index)
        {
            // A half-open test on wrapped indices: with start 10 and limit 5, indices 10 through
            // 14 are visible and 15 is not.
            bool flag = !(index < _start || index >= Translate(_size));

            return flag;
        }

        /// <summary>
        /// Translates from an unsurrounded index, into a surounded index.
        /// </summary>
        /// <param name="index">The unsurrounded collection index.</param>
        /// <returns>The index in the surrounded collection.</returns>
        private int Scale(int index)
        {
            // Example: with start 10, wrapped index 12 becomes window position 2, and wrapped 7
            // becomes -3, which the handlers treat as lying before the window.
            int scaledIndex = (index - _start);
            return scaledIndex;
        }

        /// <summary>
        /// Translates a surounded collection index, into a surrounded one.
        /// </summary>
        /// <param name="surroundedIndex">The index in the surounded collection.</param>
        /// <returns>int.</returns>
        private int Translate(int surroundedIndex)
        {
            // The inverse of Scale; Translate(_size) gives the exclusive wrapped end of the
            // window, 15 for start 10 and limit 5.
            int unsurroundedIndex = (surroundedIndex + _start);
            return unsurroundedIndex;
        }

        /// <summary>
        /// Translate the maximum size into an unsourrounded index, that is, equal to the limit
        /// added to the starting index.
        /// </summary>
        /// <returns></returns>
        private int Translate()
        {
            // Gives the same value as Translate(_size); the enumerator uses this form as its upper
            // bound.
            int value = _start + _size;
            return value;
        }
        #endregion

        #region Private methods

        /// <summary>
        /// When no name is passed, CallerMemberName supplies the calling member's name; callers
        /// here pass nameof(Count) explicitly because they are not the Count property.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void NotifyOfPropertyChange([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region IList Interface Implementation


        /// <summary>
        /// Every mutating IList member throws NotSupportedException, because the window only
        /// mirrors the wrapped view.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Add(object value)
        {
            throw new NotSupportedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Clear()
        {
            throw new NotSupportedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Contains(object value)
        {
            // Scans only wrapped indices inside the window, stopping early at the wrapped count so
            // a short view is not overrun, and compares using each wrapped item's Equals.
            for (int i = _start; i < Translate(_size) && i < _wrappedCollectionView.Count; i++)
            {
                if (_wrappedCollectionView[i].Equals(value))
                {
                    return true;
                }
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CopyTo(Array array, int index)
        {
            if (index < 0)
            {
                throw new ArgumentOutOfRangeException("index", "index is less than 0");
            }

            // Capacity is checked against Count, the visible length, before anything is written,
            // so a too-small array is left untouched.
            if (Count > array.Length - index)
            {
                throw new ArgumentOutOfRangeException("index", "index is out of range");
            }

            // Copies through GetEnumerator, so items arrive in window order starting at the given
            // array index.
            foreach (var item in this)
            {
                array.SetValue(item, index++);
            }
        }

        /// <summary>
        /// As an iterator method, none of this body runs, including the call to the wrapped
        /// enumerator, until the first MoveNext on the result.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator GetEnumerator()
        {
            var enumerator = _wrappedCollectionView.GetEnumerator();

            int count = _wrappedCollectionView.Count;

            if (Logger.IsTraceEnabled) Logger.Trace($"Finding Collection of Min {count} and ({Translate()})");

            int i;

            // Calls MoveNext _start + 1 times so Current rests on wrapped index _start. With start
            // 2, the calls for i = -1, 0 and 1 land on items 0, 1 and 2, and i ends at 2.
            for (i = -1; i < _start; i++)
            {
                enumerator.MoveNext();
            }

            if (Logger.IsTraceEnabled) Logger.Trace($"Moved Enumerator from 0 to {i}");

            // Yields from wrapped _start up to the window end or the wrapped count, whichever
            // comes first, advancing the wrapped enumerator after each yield.
            for (int j = i; j < Translate() && j < count; j++)
            {
                yield return enumerator.Current;

                enumerator.MoveNext();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int IndexOf(object value)
        {
            // Searches the same bounded range as Contains and returns the window position via
            // Scale, or -1 when the value is not in the window.
            for (int i = _start; i < Translate(_size) && i < _wrappedCollectionView.Count; i++)
            {
                if (_wrappedCollectionView[i].Equals(value))
                {
                    return Scale(i);
                }
            }

            return -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Insert(int index, object value)
        {
            throw new NotSupportedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Remove(object value)
        {
            throw new NotSupportedException();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region IDisposable

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // The null check lets a second Dispose pass through harmlessly; afterwards the wrapped
            // view no longer calls into this window.
            if (_wrappedCollectionView != null)
            {
                _wrappedCollectionView.CollectionChanged -= WrappedCollectionView_CollectionChanged;
                _wrappedCollectionView = null;
            }

            _isDisposed = true;
        }
        #endregion
    }
}
