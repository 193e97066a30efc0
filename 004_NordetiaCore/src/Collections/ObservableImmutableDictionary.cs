using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace Nordetia.Core.Collections
{
    /// <summary>
    /// Dictionary whose contents are an immutable snapshot swapped under a lock on each change, so
    /// readers enumerate a stable copy while writers go on. Each change raises CollectionChanged
    /// with the affected id/value pairs (KeyValuePair&lt;TKey, TValue&gt;) as its items; Clear
    /// raises Reset.
    /// The Do* methods take a function of the current snapshot, so the pair to add, set or remove
    /// is worked out under the same lock that applies it.
    /// The events are raised on the synchronization context current when the dictionary was
    /// created (the UI thread in the app, where the data provider is made), and the change waits
    /// until they have run, so each handler sees the dictionary as its event describes it; with no
    /// context (tests) they are raised inline on the changing thread.
    /// </summary>
    public class ObservableImmutableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>,
        INotifyCollectionChanged, INotifyPropertyChanged
    {
        private readonly object syncRoot = new object();
        private ImmutableDictionary<TKey, TValue> items;
        private readonly SynchronizationContext synchronizationContext = SynchronizationContext.Current;

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableImmutableDictionary()
        {
            items = ImmutableDictionary<TKey, TValue>.Empty;
        }

        public ObservableImmutableDictionary(IEnumerable<KeyValuePair<TKey, TValue>> source)
        {
            items = ImmutableDictionary<TKey, TValue>.Empty.AddRange(source);
        }

        /// <summary>
        /// The current snapshot; later changes do not reach it.
        /// </summary>
        public ImmutableDictionary<TKey, TValue> ToImmutableDictionary()
        {
            return items;
        }

        public int Count => items.Count;

        public bool IsReadOnly => false;

        public ICollection<TKey> Keys => items.Keys.ToList();

        public ICollection<TValue> Values => items.Values.ToList();

        IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => items.Keys;

        IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => items.Values;

        public TValue this[TKey key]
        {
            get => items[key];
            set => DoSetItem(_ => new KeyValuePair<TKey, TValue>(key, value));
        }

        public bool ContainsKey(TKey key) => items.ContainsKey(key);

        public bool Contains(KeyValuePair<TKey, TValue> item) => items.Contains(item);

        /// <summary>
        /// Same as ContainsKey.
        /// </summary>
        public bool Contains(TKey key) => items.ContainsKey(key);

        public bool TryGetValue(TKey key, out TValue value) => items.TryGetValue(key, out value);

        public void Add(TKey key, TValue value)
        {
            DoAdd(_ => new KeyValuePair<TKey, TValue>(key, value));
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            DoAdd(_ => item);
        }

        public bool Remove(TKey key)
        {
            KeyValuePair<TKey, TValue> removed;
            lock (syncRoot)
            {
                if (!items.TryGetValue(key, out var value))
                {
                    return false;
                }
                removed = new KeyValuePair<TKey, TValue>(key, value);
                items = items.Remove(key);
            }
            OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removed));
            return true;
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            lock (syncRoot)
            {
                if (!items.Contains(item))
                {
                    return false;
                }
                items = items.Remove(item.Key);
            }
            OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item));
            return true;
        }

        public void Clear()
        {
            lock (syncRoot)
            {
                items = items.Clear();
            }
            OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Replaces the contents with the dictionary the function makes from the current snapshot
        /// (e.g. items => items.AddRange(pairs)) and raises Reset.
        /// </summary>
        public void DoOperation(Func<ImmutableDictionary<TKey, TValue>, ImmutableDictionary<TKey, TValue>> operation)
        {
            lock (syncRoot)
            {
                items = operation(items);
            }
            OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Adds the pair the function returns; a key already present throws, as Dictionary.Add does.
        /// </summary>
        public void DoAdd(Func<ImmutableDictionary<TKey, TValue>, KeyValuePair<TKey, TValue>> valueProvider)
        {
            KeyValuePair<TKey, TValue> added;
            lock (syncRoot)
            {
                added = valueProvider(items);
                items = items.Add(added.Key, added.Value);
            }
            OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, added));
        }

        public void DoAddRange(Func<ImmutableDictionary<TKey, TValue>, IEnumerable<KeyValuePair<TKey, TValue>>> valueProvider)
        {
            List<KeyValuePair<TKey, TValue>> added;
            lock (syncRoot)
            {
                added = valueProvider(items).ToList();
                items = items.AddRange(added);
            }
            if (added.Count > 0)
            {
                OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, added));
            }
        }

        /// <summary>
        /// Removes the key of the pair the function returns; the items of the event hold the value
        /// that was stored.
        /// </summary>
        public void DoRemove(Func<ImmutableDictionary<TKey, TValue>, KeyValuePair<TKey, TValue>> valueProvider)
        {
            KeyValuePair<TKey, TValue> removed;
            lock (syncRoot)
            {
                var pair = valueProvider(items);
                if (!items.TryGetValue(pair.Key, out var value))
                {
                    return;
                }
                removed = new KeyValuePair<TKey, TValue>(pair.Key, value);
                items = items.Remove(pair.Key);
            }
            OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removed));
        }

        /// <summary>
        /// Sets the value of the pair the function returns: Replace when the key was present, Add
        /// otherwise.
        /// </summary>
        public void DoSetItem(Func<ImmutableDictionary<TKey, TValue>, KeyValuePair<TKey, TValue>> valueProvider)
        {
            KeyValuePair<TKey, TValue> newItem;
            KeyValuePair<TKey, TValue> oldItem = default;
            bool replaced;
            lock (syncRoot)
            {
                newItem = valueProvider(items);
                replaced = items.TryGetValue(newItem.Key, out var oldValue);
                if (replaced)
                {
                    oldItem = new KeyValuePair<TKey, TValue>(newItem.Key, oldValue);
                }
                items = items.SetItem(newItem.Key, newItem.Value);
            }
            OnChanged(replaced
                ? new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, newItem, oldItem)
                : new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, newItem));
        }

        /// <summary>
        /// Removes the given keys; keys not present are skipped.
        /// </summary>
        public void RemoveRange(IEnumerable<TKey> keys)
        {
            var removed = new List<KeyValuePair<TKey, TValue>>();
            lock (syncRoot)
            {
                foreach (var key in keys)
                {
                    if (items.TryGetValue(key, out var value))
                    {
                        removed.Add(new KeyValuePair<TKey, TValue>(key, value));
                        items = items.Remove(key);
                    }
                }
            }
            if (removed.Count > 0)
            {
                OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removed));
            }
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<TKey, TValue>>)items).CopyTo(array, arrayIndex);
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        protected virtual void OnChanged(NotifyCollectionChangedEventArgs args)
        {
            if (synchronizationContext != null)
            {
                synchronizationContext.Send(_ => RaiseChanged(args), null);
            }
            else
            {
                RaiseChanged(args);
            }
        }

        private void RaiseChanged(NotifyCollectionChangedEventArgs args)
        {
            CollectionChanged?.Invoke(this, args);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Count)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }
}
