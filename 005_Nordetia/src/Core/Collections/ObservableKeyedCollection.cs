using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections;
using Nordetia.Repository.Models;
using System.ComponentModel;
using Nordetia.Core.Utility;
using System.Linq;

namespace Nordetia.Core.Collections
{
	/// <summary>
	/// Provides the base class for a keyed collection. This is an observable collection.
	/// </summary>
	/// <typeparam name="T">The type of items in the collection.</typeparam>
	public class ObservableKeyedCollection<T> : KeyedCollection<long, T>, INotifyCollectionChanged, INotifyPropertyChanged, IDisposable where T: IKeyedEntity<long>
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public ObservableKeyedCollection() : base() 
		{
			NoChangesAllowed = 0;
			
			Busy = new SimpleReentrancyMonitor();
		}
		
		/// <summary>
		/// Constructor.
		/// </summary>
		public ObservableKeyedCollection(int dictionaryCreationThreshold) : base(null, dictionaryCreationThreshold) 
		{
			NoChangesAllowed = 0;
			
			Busy = new SimpleReentrancyMonitor();
		}
		
		/// <summary>
		/// Constructor.
		/// </summary>
		public ObservableKeyedCollection(IEnumerable<T> collection) : this(10)
		{
			if (collection == null)
				throw new ArgumentNullException("collection");

			CopyFrom(collection);
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public ObservableKeyedCollection(IList<T> list)
		{
			NoChangesAllowed = 0;
			
			Busy = new SimpleReentrancyMonitor();
			
			CopyFrom(list);
		}

		private void CopyFrom(IEnumerable<T> collection)
		{
			IList<T> items = this.Items;
			if (collection != null && items != null)
			{
				foreach (T item in collection)
					items.Add(item);
			}
		}

		private void OnPropertyChanged(string p)
		{		
  			OnPropertyChanged(new PropertyChangedEventArgs(p));
		}

		private void OnCollectionChanged(NotifyCollectionChangedAction act, object itm, int id)
		{				
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(act, itm, id));
		}

		private void OnCollectionChanged(NotifyCollectionChangedAction act, object itm, int idNew, int idOld)
		{				
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(act, itm, idNew, idOld));
		}

		private void OnCollectionChanged(NotifyCollectionChangedAction act, object itmOld, object itmNew, int id)
		{				
			// NotifyCollectionChangedEventArgs takes the new item before the old one, so the
			// arguments are swapped here.
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(act, itmNew, itmOld, id));
		}

		private void OnCollectionChanged()
		{				
	    	OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}
	
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private NotifyCollectionChangedEventHandler collectionChanged;

		/// <summary>
		/// Occurs when the collection has changed.
		/// </summary>
		public event NotifyCollectionChangedEventHandler CollectionChanged
		{
			add 
			{
				NotifyCollectionChangedEventHandler handler = collectionChanged;
				NotifyCollectionChangedEventHandler currentHandler;
				
				do 
				{
                    currentHandler = handler;
                    NotifyCollectionChangedEventHandler newHandler = (NotifyCollectionChangedEventHandler) Delegate.Combine(currentHandler, value);
					// Lock-free subscribe: if another thread swapped the handler list between the
					// read and the exchange, the loop retries against the newer list, so no
					// subscription is lost.
					handler = System.Threading.Interlocked.CompareExchange(ref collectionChanged, 
                        newHandler, currentHandler);
				} while (handler != currentHandler);
			}
			remove 
			{
				NotifyCollectionChangedEventHandler handler = collectionChanged;
				NotifyCollectionChangedEventHandler currentHandler;
				
				do 
				{
                    currentHandler = handler;
                    NotifyCollectionChangedEventHandler newHandler = (NotifyCollectionChangedEventHandler) Delegate.Remove(currentHandler, value);
					// Same retry loop as the add accessor, so a concurrent add or remove is not
					// overwritten.
					handler = System.Threading.Interlocked.CompareExchange(ref collectionChanged, 
                        newHandler, currentHandler);
				} while (handler != currentHandler);
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private PropertyChangedEventHandler propChanged;

		/// <summary>
		/// Occurs when a property has changed.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged
		{
			add 
			{
				PropertyChangedEventHandler handler = propChanged;
				PropertyChangedEventHandler currentHandler;
				
				do 
				{
                    currentHandler = handler;
                    PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler) Delegate.Combine(currentHandler, value);
					handler = System.Threading.Interlocked.CompareExchange(ref propChanged, 
                        newHandler, currentHandler);
				} while (handler != currentHandler);
			}
			remove 
			{
				PropertyChangedEventHandler handler = propChanged;
				PropertyChangedEventHandler currentHandler;
				
				do 
				{
                    currentHandler = handler;
                    PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler) Delegate.Remove(currentHandler, value);
					handler = System.Threading.Interlocked.CompareExchange(ref propChanged, 
                        newHandler, currentHandler);
				} while (handler != currentHandler);
			}
		}

		/// <summary>
		/// Gets the key for the specified item.
		/// </summary>
		/// <param name="item">The item to get the key for.</param>
		/// <returns>The unique key for the specified item.</returns>
		protected override long GetKeyForItem(T item)
		{
			// Each item's key must be unique; the base class rejects an item whose key is already
			// present.
			return item.Key;
		}

		/// <summary>
		/// Inserts an item into the collection at the given index.
		/// </summary>
		/// <param name="index">The index to insert the item at.</param>
		/// <param name="item">The item to insert into the collection.</param>
		protected override void InsertItem(int index, T item)
		{
			CheckReentrancy();

			base.InsertItem(index, item);

			OnPropertyChanged("Count");
			// "Item[]" is the property name WPF bindings watch for indexer changes.
			OnPropertyChanged("Item[]");
			OnCollectionChanged(NotifyCollectionChangedAction.Add, item, index);
		}

		/// <summary>
		/// Clears the items in the collection.
		/// </summary>
		protected override void ClearItems()
		{        
			CheckReentrancy();

			base.ClearItems();

			OnPropertyChanged("Count");
			OnPropertyChanged("Item[]");
			OnCollectionChanged();
		}

		/// <summary>
		/// Removes an item at the given index from the collection.
		/// </summary>
		/// <param name="index">The index of the item to remove.</param>
		protected override void RemoveItem(int index)
		{
			CheckReentrancy();

			// Captured before removal so the event can report which item left.
			var removedItem = Items[index];

			base.RemoveItem(index);

			OnPropertyChanged("Count");
			OnPropertyChanged("Item[]");
			OnCollectionChanged(NotifyCollectionChangedAction.Remove, removedItem, index);
		}

		/// <summary>
		/// Sets the item at the given index in the collection.
		/// </summary>
		/// <param name="index">The index to set the item.</param>
		/// <param name="item">The item to set at the given index.</param>
		protected override void SetItem(int index, T item)
		{
			CheckReentrancy();

			var oldItem = Items[index];

			base.SetItem(index, item);

			// A replace leaves Count unchanged, so only the indexer is announced.
			OnPropertyChanged("Item[]");
			OnCollectionChanged(NotifyCollectionChangedAction.Replace, oldItem, item, index);
		}
	
        /// <summary>
        /// Updates all items and raises collection change events.
        /// </summary>
        public void UpdateItemsAndFireReset(Action action)
        {
            try
            {
                // A counter rather than a flag lets batches nest; with depth 2, events resume only
                // after both calls return.
                NoChangesAllowed++;
                try
                {
                    action();
                }
                finally
                {
                    NoChangesAllowed--;
                }

                // When the batch produced no events, no refresh is raised.
                if (NoChangesAllowed == 0 && suppressedChanges > 0)
                {
                    OnPropertyChanged("Count");
		            OnPropertyChanged("Item[]");
                	OnCollectionChanged();
                }
            }
            finally
            {
                // Cleared even when the action throws, so the next batch does not raise a Reset
                // for changes it did not make.
                if (NoChangesAllowed == 0)
                    suppressedChanges = 0;
            }
        }
		
        /// <summary>
        /// Finds the first matching item.
        /// </summary>
		public T Find(Predicate<T> match)
		{
			// The cast relies on Items being a List<T>, which is the default backing store for
			// Collection<T>.
			return ((List<T>)this.Items).Find(match);
		}

        /// <summary>
        /// Finds all matching items.
        /// </summary>
		public List<T> FindAll(Predicate<T> match)
		{
			return ((List<T>)this.Items).FindAll(match);
		}

        /// <summary>
        /// Removes the object in this collection with the same key as the given object, 
		/// if it exists; otherwise, adds the given object to this collection.  This method
		/// preserve the order in the collection.
        /// </summary>
        /// <param name="newObject">
        /// The new object to replace or add.
        /// </param>
		public void Replace(T newObject) 
		{
			CheckReentrancy();
			
			long key = GetKeyForItem(newObject);						
			if (Contains(key))
			{
				T oldObject = base[key];
				// The key lookup finds the stored item, and IndexOf gives its position, so the
				// replacement keeps the same place in the order.
				int index = Items.IndexOf(oldObject);
				this.SetItem(index, newObject);
			}
			else
			{
				base.Add(newObject);
			}
		}
					
        /// <summary>
        /// Adds multiple items to the collection.
        /// </summary>
        public void AddRange(IEnumerable<T> collection, NotifyCollectionChangedAction notificationMode = NotifyCollectionChangedAction.Add)
	    {
	        if (collection == null)
	        {
	            throw new ArgumentNullException("collection");
	        }

	        CheckReentrancy();

	        if (notificationMode == NotifyCollectionChangedAction.Reset)
	        {
	            // base.InsertItem skips the per-item events, so listeners get only the single
	            // Reset below.
	            foreach (T item in collection) base.InsertItem(this.Count, item);

	            OnPropertyChanged("Count");
	            OnPropertyChanged("Item[]");
	            OnCollectionChanged();

	            return;
	        }

	        int startIndex = this.Count;
	        // A caller's List is used as it is, and that same instance becomes the event's item
	        // list.
	        List<T> changedItems = (collection is List<T> ? (List<T>)collection : new List<T>(collection));
	        foreach (T item in changedItems) 
				base.InsertItem(this.Count, item);

	        OnPropertyChanged("Count");
	        OnPropertyChanged("Item[]");
	        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, (IList)changedItems, startIndex));
	    }

        /// <summary>
        /// Inserts multiple items into the collection at the specified index.
        /// </summary>
		public void InsertRange(int index, IEnumerable<T> collection)
		{
			if (collection == null)
			{
				throw new ArgumentNullException("collection");
			}
			
			if (index < 0 || index > Items.Count)
		    {
		       throw new ArgumentOutOfRangeException("index");
		    }
			
			CheckReentrancy();

            List<T> changedItems = (collection is List<T> ? (List<T>)collection : new List<T>(collection));
			// Inserting in reverse at a fixed index keeps the input order; for [a, b] at 2, b goes
			// to 2, then a goes in front of it.
			for (int i = changedItems.Count - 1; i >= 0; i--)
				base.InsertItem(index, changedItems[i]);
						
			OnPropertyChanged("Count");
			OnPropertyChanged("Item[]");
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, (IList)changedItems, index));
		}
			
        /// <summary>
        /// Removes multiple items from the collection.
        /// </summary>
	    public void RemoveRange(IEnumerable<T> collection, NotifyCollectionChangedAction notificationMode = NotifyCollectionChangedAction.Remove)
	    {
	        if (collection == null)
	        {
	            throw new ArgumentNullException("collection");
	        }

	        CheckReentrancy();

	        if (notificationMode == NotifyCollectionChangedAction.Reset)
	        {
	            foreach (T item in collection)
	            {
	                int i = IndexOf(item);
	                if (i >= 0) base.RemoveItem(i);
	            }

	            OnPropertyChanged("Count");
	            OnPropertyChanged("Item[]");
	            OnCollectionChanged();

	            return;
	        }

	        List<T> changedItems = new List<T>();
	        bool itemsChanged = false;

	        foreach (T item in collection) 
			{
				// Items not in the collection are skipped, and only removed items go into the
				// event. The event carries no index because removed items need not be adjacent.
				if (this.Items.Contains(item))
				{
	            	int i = IndexOf(item);
	            	if (i >= 0) 
					{
	                	base.RemoveItem(i);
	                	itemsChanged = true;
	                	changedItems.Add(item);
	            	}
				}
	        }

	        if (itemsChanged)
	        {
	            OnPropertyChanged("Count");
	            OnPropertyChanged("Item[]");
	            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, (IList)changedItems));
	        }
	    }

        /// <summary>
        /// Removes a number of items from the collection starting at the specified index.
        /// </summary>
	    public void RemoveRangeAt(int index, int count)
	    {
	        if (index < 0 || index >= Items.Count) throw new ArgumentOutOfRangeException("index");
	        // Fails if fewer than count items remain from index onward.
	        if (Items.Count - index < count) throw new InvalidOperationException();

	        CheckReentrancy();

	        List<T> changedItems = new List<T>();

	        for (int i = 0; i < count; i++)
	        {
	            // The index stays fixed because each removal shifts the following items down into
	            // it.
	            changedItems.Add(Items[index]);
	            base.RemoveItem(index);
	        }

	        OnPropertyChanged("Count");
	        OnPropertyChanged("Item[]");
	        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, (IList)changedItems, index));
	    }

        #region Reentrancy Protection
        private int NoChangesAllowed;

        private int suppressedChanges;
		
		protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
		{			
			if (propChanged != null)
	  			propChanged(this, e);
		}

        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (collectionChanged != null)
            {
                if (ChangesAllowed())
                {    
        			// The monitor stays entered while handlers run, so any change they make passes
        			// through CheckReentrancy above.
        			using (BlockReentrancy())
        			{
                    	collectionChanged(this, e);
                	}
                }
                else
                {
                    // While a batch is running, events are only counted and not delivered;
                    // UpdateItemsAndFireReset later replaces them with one Reset.
                    suppressedChanges++;
                }
            }
        }
        private bool ChangesAllowed()
        {
            // Zero means no batch is running; each nested batch adds one, so events stay
            // suppressed until the outermost batch ends.
            return NoChangesAllowed <= 0;
        }
        private SimpleReentrancyMonitor Busy;
        private IDisposable BlockReentrancy()
        {
            Busy.Enter();
            return Busy;
        }
        private void CheckReentrancy()
        {
            if (Busy.Busy)
            {
                // A change during notification is rejected only when more than one handler is
                // attached; a single handler may still modify the collection from inside its own
                // callback.
                if (collectionChanged != null && collectionChanged.GetInvocationList().Length > 1)
                    throw new InvalidOperationException("ObservableKeyedCollection Reentrancy Not Allowed");
            }
        }

        #endregion

		/// <summary>
		/// Dispose
		/// </summary>
		public void Dispose()
		{
		}
	}
}
