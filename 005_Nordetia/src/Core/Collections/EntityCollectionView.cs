/*
 * Keeps a filtered, sorted, live view over an observable dictionary of keyed entities. It stores
 * only the entity keys, in view order, and looks each entity up in the source when it is read.
 * Source changes become item-level Add, Remove and Replace notifications for small or paired
 * changes, and a full rebuild with a Reset notification for the rest. Changing Filter or
 * SortDescriptions also rebuilds or resorts the view. SortDescriptionComparer compares entities,
 * and KeyComparer and PositionComparer adapt it to compare keys through a dictionary snapshot.
 * During a rebuild a batch depth counter suppresses events, so listeners see only the final Count
 * and Reset notifications.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Nordetia.Repository.Models;

namespace Nordetia.Core.Collections
{
	/// <summary>
	/// From outside, contents change only through the source collection, Filter, SortDescriptions
	/// or IList.Clear, and IList reports itself read-only.
	/// </summary>
	public class EntityCollectionView<T> : IEnumerable<T>, IList, ICollection, INotifyCollectionChanged, INotifyPropertyChanged, IDisposable
		where T: class, IKeyedEntity<long>
	{
		// Events
		[method: MethodImpl(MethodImplOptions.NoInlining)]
		public event NotifyCollectionChangedEventHandler CollectionChanged;
		
		[method: MethodImpl(MethodImplOptions.NoInlining)]
		public event PropertyChangedEventHandler PropertyChanged;
		
		// Private fields
		private int _batchDepth = 0;
		/// <summary>
		/// Keys in view order. Only the first _count slots are in use, and slots past it hold 0
		/// after removals or clears. Growth goes through Capacity, which replaces this array.
		/// </summary>
		private long[] _keys = new long[0];
		/// <summary>
		/// Membership set of the view's keys. Contains and IntInsert check it, and IntInsert,
		/// IntRemoveAt and Clear keep its keys in step with _keys.
		/// </summary>
		private SortedList<long,int> _spotTable = new SortedList<long, int>(10);
		/// <summary>
		/// Number of keys in use in _keys. Capacity is the array length, which can be larger.
		/// </summary>
		private int _count = 0;
		private object _SyncRoot = null;
		private Predicate<T> _filter = null;
		/// <summary>
		/// The view subscribes to this source's CollectionChanged in the constructor and
		/// unsubscribes in Dispose.
		/// </summary>
		private ObservableImmutableDictionary<long, T> _sourceCollection;
		/// <summary>
		/// Holds the same _sortDescriptions instance, so edits to SortDescriptions apply to the
		/// next comparison without building a new comparer.
		/// </summary>
		private SortDescriptionComparer<T> _comparer;
		private ObservableCollection<SortDescription> _sortDescriptions = new ObservableCollection<SortDescription>();
		/// <summary>
		/// True only while HandleReplacedItems raises the Remove and Add pair for an item whose
		/// position changed.
		/// </summary>
		private bool _isReplacingItems = false;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public EntityCollectionView(ObservableImmutableDictionary<long, T> sourceCollection, int capacity, Predicate<T> filter)
		{
			if (sourceCollection == null)
				throw new ArgumentNullException(nameof(sourceCollection));
			
			_sourceCollection = sourceCollection;
			_sourceCollection.CollectionChanged += Model_CollectionChanged;

			_sortDescriptions.CollectionChanged += SortDescriptions_CollectionChanged;
			_comparer = new SortDescriptionComparer<T>(_sortDescriptions);

			_count = 0;
			_keys = new long[0];
			_spotTable = new SortedList<long, int>(10);
			// Sizes the key array before the first build, and Fill grows it by doubling if more
			// items pass the filter. A negative capacity throws from the setter, because it is
			// below a count of 0.
			Capacity = capacity;
			_filter = filter;
			// Builds from an immutable snapshot, so source changes can't alter the dictionary
			// during the initial fill.
			Fill(_sourceCollection.ToImmutableDictionary());
		}
		
		/// <summary>
		/// Defaults the initial capacity to 10.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public EntityCollectionView(ObservableImmutableDictionary<long, T> sourceCollection, Predicate<T> filter)
			: this(sourceCollection, 10, filter)
		{
		}
		
		/// <summary>
		/// With no filter, every source entity enters the view.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public EntityCollectionView(ObservableImmutableDictionary<long, T> sourceCollection)
			: this(sourceCollection, 10, null)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		void SortDescriptions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
		{
			// An empty description list triggers a full Fill. Otherwise the current keys are
			// resorted in place, which keeps the current filter result.
			if (_sortDescriptions.Count == 0)
				Fill(_sourceCollection.ToImmutableDictionary());
			else
				Sort(_sourceCollection.ToImmutableDictionary());

			// Raises Count and Reset so listeners reread the view in its new order.
			Refresh();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		void Model_CollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
		{
			HandleSourceCollectionChanged(args);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		void HandleSourceCollectionChanged(NotifyCollectionChangedEventArgs args)
		{
			// The source raises its items as KeyValuePair<long, T>, and each case unwraps the
			// values before handing them on. Cast throws if an item has another type.
			switch (args.Action)
			{
				case NotifyCollectionChangedAction.Add:
					var addedPairs = args.NewItems.Cast<KeyValuePair<long,T>>();
					HandleAddedItems(addedPairs.Select(e => e.Value).ToList(), args.NewStartingIndex);
					break;
				case NotifyCollectionChangedAction.Remove:
					var removedPairs = args.OldItems.Cast<KeyValuePair<long,T>>();
					HandleRemovedItems(args.OldStartingIndex, removedPairs.Select(e => e.Value).ToList());
					break;
				case NotifyCollectionChangedAction.Replace:
					var OldItems = args.OldItems.Cast<KeyValuePair<long,T>>().Select(e => e.Value).ToList();
					var NewItems = args.NewItems.Cast<KeyValuePair<long,T>>().Select(e => e.Value).ToList();
					HandleReplacedItems(OldItems, NewItems, args.OldStartingIndex);
					break;
				// Source moves don't change view order, which comes from the sort descriptions.
				case NotifyCollectionChangedAction.Move:
					// nop
					break;
				case NotifyCollectionChangedAction.Reset:
					// Reset and any other action rebuild the whole view.
					default:
					Fill(_sourceCollection.ToImmutableDictionary());
					break;
			}
		}
		#region Enumerator
		[MethodImpl(MethodImplOptions.NoInlining)]
		public IEnumerator<T> GetEnumerator()
		{
			return new ViewEnumerator(this);
		}
		#endregion

		#region Find Values
		[MethodImpl(MethodImplOptions.NoInlining)]
		public int IndexOf(T value)
		{
			// Linear scan of the key array that returns -1 when the key is absent. A null value
			// throws NullReferenceException when Key is read.
			return Array.IndexOf(_keys, value.Key);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public int IndexOf(long key)
		{
			return Array.IndexOf(_keys, key);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool Contains(T value)
		{
			// Checks the membership table instead of scanning the key array.
			return (this._spotTable.ContainsKey(value.Key));
		}
		#endregion

		#region Properties
		// Public
		public T this[int index]
		{
			// Reads the live source rather than a snapshot, so it returns the entity stored under
			// that key now.
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return _sourceCollection[_keys[index]]; }
		}
		public int Count
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return _count; }
		}
		public bool IsSynchronized
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return false; }
		}
		public virtual object SyncRoot
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// The object is created lazily. CompareExchange stores it only if no other thread
				// has, so concurrent first callers all get the same instance.
				if (_SyncRoot == null)
				{
					Interlocked.CompareExchange(ref _SyncRoot, new object(), null);
				}
				return _SyncRoot;
			}
		}
		public Predicate<T> Filter
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return _filter;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				// Delegate inequality compares method and target, so assigning an equal delegate
				// doesn't rebuild the view.
				if (_filter != value)
				{
					_filter = value;
					OnFilterChanged();
				}
			}
		}
		public ObservableCollection<SortDescription> SortDescriptions
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return _sortDescriptions;
			}
		}
		public int Capacity
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return _keys.Length; }
			set
			{
				if (value != _keys.Length)
				{
					// Shrinking below the item count would drop keys, so it throws. For example,
					// with 3 items, setting 2 fails.
					if (value < _count)
					{
						throw new InvalidOperationException("purposefully cut off data");
					}
					if (value > 0)
					{
						// Copies the first _count keys into a new array of exactly the requested
						// length.
						var target = new long[value];
						if (_count > 0)
						{
							Array.Copy(_keys, 0, target, 0, _count);
						}
						_keys = target;
					}
					else
					{
						// Only a capacity of 0 with an empty view reaches here, since any negative
						// value is below _count and throws above.
						_keys = new long[0];
						_count = 0;
					}
				}
			}
		}
		
		public bool IsReplacingItems
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return this._isReplacingItems; }
		}
		#endregion

		#region Implementation
		[MethodImpl(MethodImplOptions.NoInlining)]
		void Sort(ImmutableDictionary<long, T> dict)
		{
			// Sorts only the first _count keys, ordering them by the entities they map to in dict.
			// A key missing from dict throws KeyNotFoundException.
			var comparer = new KeyComparer<T>(dict, _comparer);
			Array.Sort(_keys, 0, _count, comparer);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		void BeginBatch()
		{
			_batchDepth++;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		void EndBatch()
		{
			// Clamped so an extra EndBatch can't push the depth below 0. Below 0, the next
			// BeginBatch would not suppress events.
			_batchDepth--;
			if (_batchDepth <= 0)
				_batchDepth = 0;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		void Fill(ImmutableDictionary<long, T> dict)
		{	
			// Events stay suppressed until EndBatch, so Clear's Refresh and the inserts raise
			// nothing.
			BeginBatch();

			Clear();
			List<T> values = FilterValues(dict.Values);
			for (var i = 0; i < values.Count; i++)
			{
				// Each key is appended at index i, which equals _count, so nothing shifts.
				// Ordering comes from the Sort that follows.
				IntInsert(i, values[i].Key);	
			}
			Sort(dict);
			EndBatch();
			// Once the batch closes, one Count and one Reset notification cover the whole rebuild.
			Refresh();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		List<T> FilterValues(IEnumerable<T> values)
		{
			List<T> list = new List<T>();
			// A null Filter keeps every value.
			if (Filter != null)
			{
				foreach (var item in values)
				{
					if (Filter(item))
					{
						list.Add(item);
					}
				}
			}
			else
			{
				list.AddRange(values);
			}
			return list;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		int IndexOfValueUsingBinarySearch(T value)
		{
			//we have to the unfiltered list to be sure we find the value
			//but indexes derived from this have to take the filtered list into account
			if (value == null)
				throw new ArgumentNullException(nameof(value));
			
			long key = value.Key;
			// Each probe looks up a view key in a fresh source snapshot and compares that entity
			// with value.
			var comparer = new PositionComparer<T>(_sourceCollection.ToImmutableDictionary(), _comparer, value);
			int index = 0;
			// Searches only the _count keys in use, which requires them to be sorted by the same
			// comparer.
			index = Array.BinarySearch(_keys, 0, _count, key, comparer);
			
			//index is negative when the value is not present and the bitwise complement of the index of the next element that is larger
			//than the element to search for if the collection is sorted
			//we only need the direct inverse when we want to insert newItems at the end
			if (index < 0)
				index = ~index;

			// Example: with probed entities ordering as 10, 20, 30, a target of 25 gives ~2, which
			// is complemented to insertion index 2. A target equal to an entity returns that
			// entity's index.
			return index;
		}

		void HandleAddedItems(IList<T> value, int idx)
		{
			if (value == null)
				throw new ArgumentNullException(nameof(value));
			
			if (value.Count == 0)
				return;
			
			// Example: 2 items added to a source now holding 10 gives 0.2, below 0.3, so each is
			// inserted incrementally. 4 of 10 gives 0.4 and triggers a full rebuild. The ratio
			// uses the unfiltered count of added items.
			var percent = (double)value.Count / _sourceCollection.Count;
			if (percent < .3)
			{
				// Each filtered item is placed by binary search and announced as its own Add at
				// the index it took, so earlier indexes already include it.
				var filtered = FilterValues(value);
				foreach (T item in filtered)
				{
					var index = IndexOfValueUsingBinarySearch(item);
					IntInsert(index, item.Key);
					OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index));
				}
				// Count is announced once, after all inserts.
				NotifyOfPropertyChange("Count");
			}
			else
			{
				var filtered = FilterValues(value);
				// A large batch rebuilds only if at least one added item passes the filter.
				// Otherwise the view is unchanged.
				if (filtered.Any())
				{
					Fill(_sourceCollection.ToImmutableDictionary());
					Refresh();
				}
			}
		}

		void HandleRemovedItems(int position, IList value)
		{
			foreach (var e in value)
			{
				var removed = e as T;
				if (removed != null)
				{
					// Removed entities are located by key in the view, so entities the filter had
					// excluded are skipped without an event.
					var idx = IndexOf(removed);

					if (idx >= 0)
					{
						// The key is removed before the event, so handlers see the updated Count
						// and indexes.
						IntRemoveAt(idx);

						OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removed, idx));
					}
				}
			}
			// Count is announced even when nothing was removed.
			NotifyOfPropertyChange("Count");
		}

		void HandleReplacedItems(IList<T> OldItems, IList<T> NewItems, int startPos)
		{
			// Old and new items are paired by position, so only lists of equal length take the
			// item-by-item path. Otherwise the view is rebuilt.
			if (OldItems.Count == NewItems.Count)
			{
				// The pairwise path runs when a Filter is set or no start position was given. With
				// no filter and a known position, the else branch below rebuilds instead.
				if (Filter != null || startPos < 0)
				{
					// These lists only record what happened, to decide whether to announce Count.
					var oldE = new List<object>();
					var newE = new List<object>();
					var removed = new List<object>();
					for (var i = 0; i < OldItems.Count; i++)
					{
						var oldItem = OldItems[i];
						var oldIdx = IndexOf(oldItem);

						//even if Filter is null an item from collection could not be in our view because adding to View is limited by Capacity
						if (oldIdx >= 0)
						{
							// With no filter, filterMatch is true, so an item found in the view
							// is updated here, not removed.
							var filterMatch = Filter == null || Filter(NewItems[i]);
							if (filterMatch)
							{
								var newItem = NewItems[i];
								var idx = IndexOfValueUsingBinarySearch(newItem);
								// An unchanged position means the updated entity stays in its
								// slot, and a single Replace is raised.
								if (idx == oldIdx)
								{
									oldE.Add(newItem);
									OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, new[] { newItem }, new[] { oldItem }, idx));
								}
								else
								{
									// IsReplacingItems reads true while this Remove and Add pair
									// is raised. The finally block clears it even if a handler
									// throws.
									_isReplacingItems = true;
									try
									{
										IntRemoveAt(oldIdx);
										OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, oldItem, oldIdx));
										removed.Add(oldItem);
										// Removing oldIdx shifted later keys left by one, so a
										// target at or after it moves down. For example, oldIdx 1
										// and idx 4 insert at 3.
										if (idx >= oldIdx) idx--;
										newE.Add(newItem);
										IntInsert(idx, newItem.Key);
										OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, newItem, idx));
									}
									finally
									{
										_isReplacingItems = false;
									}
								}
							}
							else
							{
								// The updated entity fails the filter, so it leaves the view.
								IntRemoveAt(oldIdx);
								OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, oldItem, oldIdx));
								removed.Add(oldItem);
							}
						}
						else
						{
							//maybe the previous value doesn't match the filter but the new value does
							var addMatch = Filter != null && Filter(NewItems[i]);
							// Only a set filter can bring in an item that wasn't in the view.
							if (addMatch)
							{
								//item was not in old view
								var newItem = NewItems[i];
								newE.Add(newItem);
								var idx = IndexOfValueUsingBinarySearch(newItem);
								IntInsert(idx, newItem.Key);
								OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, newItem, idx));
							}
						}
					}
					// Count is raised once if any item was updated, moved, added or removed.
					if (removed.Count > 0 || newE.Count > 0 || oldE.Count > 0)
						NotifyOfPropertyChange("Count");
				}
				else
				{
					Fill(_sourceCollection.ToImmutableDictionary());
				}
			}
			else
			{
				Fill(_sourceCollection.ToImmutableDictionary());
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		void IntInsert(int index, long key)
		{
			// A key may appear only once. Inserting an existing key throws before anything
			// changes.
			if (_spotTable.ContainsKey(key))
			{
				throw new ApplicationException("List cannot contain duplicates.");
			}
			// A full array grows before the shift, so the slot at _count exists.
			if (_count == _keys.Length)
			{
				EnsureCapacity(_count + 1);
			}
			if (index < _count)
			{
				// Shifts the tail right to open the slot. For example, with keys [7,9] and count
				// 2, inserting 8 at index 1 copies 9 to slot 2, giving [7,8,9].
				Array.Copy(_keys, index, _keys, index + 1, _count - index);
			}
			_keys[index] = key;
			this._spotTable.Add(key, index);
			_count++;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		void IntRemoveAt(int index)
		{
			// Only positions 0 to _count - 1 are valid.
			if (index < 0 || index >= _count)
				throw new ArgumentOutOfRangeException(nameof(index));
			long k = _keys[index];

			_spotTable.Remove(k);
			--_count;
			if (index < _count)
			{
				// Closes the gap by shifting later keys left. For example, removing index 1 from
				// [7,8,9] gives [7,9], and the vacated last slot is then zeroed.
				Array.Copy(_keys, index + 1, _keys, index, _count - index);
			}
			_keys[_count] = default(long);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		void Clear()
		{
			// Zeroes only the used slots. The array keeps its length, so Capacity is unchanged.
			Array.Clear(_keys, 0, _count);
			_spotTable.Clear();
			_count = 0;
			// Inside Fill the batch suppresses this Refresh. Called through IList.Clear, it raises
			// Count and Reset.
			Refresh();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		void EnsureCapacity(int min)
		{
			// Doubles the array, with an empty one becoming 10, or uses min if that is larger. For
			// example, a full 10-slot array grows to 20.
			int newCapacity = (_keys.Length == 0) ? 10 : (_keys.Length * 2);
			if (newCapacity < min)
			{
				newCapacity = min;
			}
			Capacity = newCapacity;
		}
		#endregion

		#region IList,ICollection
		[MethodImpl(MethodImplOptions.NoInlining)]
		bool IList.Contains(object value)
		{
			// Values that aren't T, including null, give false instead of throwing.
			return (value as T) != null && Contains((T)value);
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		int IList.IndexOf(object value)
		{
			throw new Exception("Euh!"); 
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		int IList.Add(object value)
		{
			throw new Exception("Euh!");
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		void IList.Clear()
		{
			// Empties the view only. The source is untouched, and the next rebuild repopulates the
			// view.
			Clear();
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		void IList.Insert(int index, object value)
		{
			throw new Exception("Euh!");
		}

		bool System.Collections.IList.IsFixedSize
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return false; }
		}
		bool System.Collections.IList.IsReadOnly
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return true; }
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		void IList.Remove(object value)
		{
			throw new Exception("Euh!");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		void IList.RemoveAt(int index)
		{
			throw new Exception("Euh!");
		}

		object System.Collections.IList.this[int index]
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this[index];
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				throw new ApplicationException("NSNotDone");
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		void ICollection.CopyTo(Array array, int index)
		{
			// Copies entities in view order starting at index, so the target needs room for Count
			// elements from there.
			for (var i = 0; i < _count; i++)
				array.SetValue(this[i], index + i);
		}
		#endregion

		#region IEnumerable
		[MethodImpl(MethodImplOptions.NoInlining)]
		IEnumerator IEnumerable.GetEnumerator()
		{
			return new ViewEnumerator(this);
		}
		#endregion

		#region Inotify
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnFilterChanged()
		{
			// The view is rebuilt before Filter is announced, so handlers reading the view see the
			// new contents.
			Fill(_sourceCollection.ToImmutableDictionary());
			NotifyOfPropertyChange("Filter");
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void Refresh()
		{
			NotifyOfPropertyChange("Count");
			// Reset tells listeners to reread the whole view instead of applying item-level
			// changes.
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
		}
		#endregion

		#region Notify...
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void NotifyOfPropertyChange([CallerMemberName] string propertyName = null)
		{
			// When no name is passed, CallerMemberName supplies the calling member's name.
			OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
		}
		#endregion

		#region Events
		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
		{
			// Nothing is raised while a batch is open or when there are no subscribers.
			if (_batchDepth <= 0 && CollectionChanged != null)
			{
				CollectionChanged(this, args);
			}
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		void OnPropertyChanged(PropertyChangedEventArgs args)
		{
			if (_batchDepth <= 0 && PropertyChanged != null)
			{
				PropertyChanged(this, args);
			}
		}
		#endregion

		#region IDisposable
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Dispose()
		{
			if (_sourceCollection != null)
			{
				// Detaches from the source so its changes no longer reach this view.
				_sourceCollection.CollectionChanged -= new NotifyCollectionChangedEventHandler(Model_CollectionChanged);
			}
			if (CollectionChanged != null)
			{
				// Removes every subscriber, so the view holds no references to listeners after
				// disposal.
				foreach (var item in CollectionChanged.GetInvocationList())
				{
					CollectionChanged -= (NotifyCollectionChangedEventHandler)item;
				}
			}
			if (PropertyChanged != null)
			{
				foreach (var item in PropertyChanged.GetInvocationList())
				{
					PropertyChanged -= (PropertyChangedEventHandler)item;
				}
			}
		}
		#endregion

		#region PositionComparer
		/// <summary>
		/// Compare ignores y. Array.BinarySearch passes the probed array element as x, and the
		/// comparer measures that key's entity against the fixed target, negative meaning the probe
		/// sorts first.
		/// </summary>
		class PositionComparer<U>: IComparer<long> where U : IKeyedEntity<long>
		{
			ImmutableDictionary<long, U> Dict;
			SortDescriptionComparer<U> comp;
			U _value;

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal PositionComparer(ImmutableDictionary<long, U> dict, SortDescriptionComparer<U> comparer, U value)
			{
				this.Dict = dict;
				this.comp = comparer;
				this._value = value;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public int Compare(long x, long y)
			{
				return comp.Compare(this.Dict[x], this._value);
			}
		}
		#endregion

		#region KeyComparer
		/// <summary>
		/// Lets Array.Sort order keys by their entities. Both keys are looked up in the snapshot
		/// and the entities are compared by the sort descriptions.
		/// </summary>
		class KeyComparer<U>: IComparer<long> where U : IKeyedEntity<long>
		{
			ImmutableDictionary<long, U> Dict;
			SortDescriptionComparer<U> comp;

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal KeyComparer(ImmutableDictionary<long, U> dict, SortDescriptionComparer<U> comparer)
			{
				this.Dict = dict;
				this.comp = comparer;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public int Compare(long x, long y)
			{
				U aValue = Dict[x];
				U bValue = Dict[y];
				return comp.Compare(aValue, bValue);
			}
		}
		#endregion

		#region SortDescriptionComparer
		/// <summary>
		/// Walks the descriptions in order, and the first one that doesn't tie decides the result.
		/// </summary>
		class SortDescriptionComparer<U>: IComparer<U> where U : IKeyedEntity<long>
		{
			Collection<SortDescription> _sd;

			[MethodImpl(MethodImplOptions.NoInlining)]
			public SortDescriptionComparer(Collection<SortDescription> sd)
			{
				this._sd = sd;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public virtual int Compare(U x, U y)
			{
				int v = 0;
				int index = 0;

				// With no descriptions, every pair compares equal.
				if (this._sd.Count == 0)
				{
					return v;
				}

				do
				{
					var sd = this._sd[index];

					// For ascending, rev is 1 and values keep their natural order. For descending,
					// rev is -1 and the order flips. inv handles nulls, putting a null first when
					// ascending and last when descending.
					int inv = (sd.Direction == ListSortDirection.Ascending ? -1 : 1);
					int rev = -inv;

					if (x == null && y == null)
					{
						// Both are null, move to next property
						index++;
						continue;
					}
					else if (x == null)
					{
						// Null sorts first when ascending
						return inv;
					}
					else if (y == null)
					{
						// Null sorts first when ascending
						return rev;
					}
					else if (sd.PropertyValueProvider != null)
					{
						// A value provider takes precedence over PropertyName.
						var val1 = sd.PropertyValueProvider(x);
						var val2 = sd.PropertyValueProvider(y);

						if (val1 == null && val2 == null)
						{
							index++;
							continue;
						}
						else if (val1 == null)
						{
							return inv;
						}
						else if (val2 == null)
						{
							return rev;
						}

						// Example: descending Age with 30 versus 40 gives CompareTo -1 times rev
						// -1 = 1, so x sorts after y. A tie of 0 falls through to the next
						// description.
						v = (val1).CompareTo(val2) * rev;

						if (v != 0)
						{
							return v;
						}
						else
						{
							index++;
							continue;
						}
					}
					else if (!string.IsNullOrEmpty(sd.PropertyName))
					{
						// Reflection
						var v1 = x.GetType().GetRuntimeProperty(sd.PropertyName)?.GetValue(x);
						var v2 = y.GetType().GetRuntimeProperty(sd.PropertyName)?.GetValue(y);

						// A property missing on the runtime type reads as null, so two missing
						// ones tie, and one missing one sorts like a null value.
						if (v1 == null && v2 == null)
						{
							index++;
							continue;
						}
						else if (v1 == null)
						{
							return inv;
						}
						else if (v2 == null)
						{
							return rev;
						}

						// Throws InvalidCastException if the property value isn't IComparable.
						v = ((IComparable)v1).CompareTo(v2) * rev;

						if (v != 0)
						{
							return v;
						}
						else
						{
							index++;
							continue;
						}
					}
					else
					{
						// IComparable
						v = ((IComparable)x).CompareTo(y) * rev;

						// With neither a provider nor a name, the entities themselves are
						// compared, which requires them to implement IComparable.
						if (v != 0)
						{
							return v;
						}
						else
						{
							index++;
							continue;
						}
					}
				} while (index < this._sd.Count);

				// Reached only when every description tied, so v is 0.
				return v;
			}
		}
		#endregion

		#region ViewEnumerator
		/// <summary>
		/// Count and the source snapshot are fixed when the enumerator is created. keys refers to
		/// the view's key array itself.
		/// </summary>
		class ViewEnumerator: IEnumerator<T>
		{
			ImmutableDictionary<long, T> snapshot;
			long[] keys;
			int Index;
			int Len;

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal ViewEnumerator(EntityCollectionView<T> list)
			{
				this.Len = list.Count;
				this.snapshot = list._sourceCollection.ToImmutableDictionary();
				this.keys = list._keys;
				Reset();
			}

			public T Current
			{
				[MethodImpl(MethodImplOptions.NoInlining)]
				get
				{
					// Throws before the first MoveNext and after the last item.
					if (Index < 0 || Index > Len - 1)
						throw new ArgumentOutOfRangeException(nameof(Index));
					return this.snapshot[keys[Index]];
				}
			}

			public void Dispose()
			{
			}

			object System.Collections.IEnumerator.Current
			{
				[MethodImpl(MethodImplOptions.NoInlining)]
				get { return Current; }
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public bool MoveNext()
			{
				// Advances and reports whether the new index is below Len. With Len 0, the first
				// call returns false.
				return ++this.Index > Len - 1 ? false : true;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void Reset()
			{
				this.Index = -1;
			}
		}
		#endregion
	}
}
