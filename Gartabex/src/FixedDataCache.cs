/*
 * Stores keyed items in a single dictionary with no size limit and no eviction, with every access
 * under _locker. Each change updates the dictionary first and then fires the matching base-class
 * hook while still holding the lock. Get returns default for a missing key. GetOrAdd calls its
 * fetch delegate outside the lock before storing the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic;

namespace Gartabex
{
    public class FixedDataCache<TKey, T> : DataCache<TKey, T>
    {
        protected Dictionary<TKey, T> _items { get; }
        protected object _locker = new object();

        public FixedDataCache(
            Func<T, TKey> indexer,
            Func<IEnumerable<T>> initializer = null,
            IEqualityComparer<TKey> keyComparer = null) : base(indexer)
        {
            initializer = initializer ?? (() => new List<T>());
            // ToDictionary throws when the initializer yields two items with the same key.
            _items = initializer().ToDictionary(_key, keyComparer ?? EqualityComparer<TKey>.Default);
        }

        public override int Count { get { return _items.Count; } }

        public override bool TryAdd(T item)
        {
            TKey key = _key(item);
            lock (_locker)
            {
                if (_items.ContainsKey(key))
                    return false;
                _items.Add(key, item);
                // The hook runs inside the lock, so other threads using this cache wait until it
                // returns.
                onAdd?.Invoke(item, key);
            }
            return true;
        }

        public override bool TryUpdate(T item)
        {
            TKey key = _key(item);
            lock (_locker)
            {
                if (!_items.ContainsKey(key))
                    return false;
                _items[key] = item;
                onUpdate?.Invoke(item, key);
                return true;
            }
        }

        /// <summary>
        /// create and update run under the lock; update receives the current stored value, and its
        /// result replaces it.
        /// </summary>
        public override void AddOrUpdate(TKey key, Func<T> create, Func<T, T> update)
        {
            lock (_locker)
            {
                if (_items.ContainsKey(key))
                {
                    T item = _items[key];
                    T nextItem = update(item);
                    _items[key] = nextItem;
                    onUpdate?.Invoke(nextItem, key);
                    return;
                }
                T newItem = create();
                _items.Add(key, newItem);
                onAdd?.Invoke(newItem, key);
            }
        }

        public override void Delete(TKey key)
        {
            lock (_locker)
            {
                if (_items.ContainsKey(key))
                {
                    T item = _items[key];
                    _items.Remove(key);
                    onDelete?.Invoke(item);
                }
            }
        }

        public override T Get(TKey key)
        {
            lock (_locker)
            {
                T item;
                _items.TryGetValue(key, out item);
                return item;
            }
        }

        public override T GetOrAdd(TKey key, Func<T> fetch)
        {
            T item;
            lock (_locker)
            {
                if (_items.TryGetValue(key, out item))
                    return item;
            }
            // fetch runs outside the lock, so a slow loader doesn't block other callers. The
            // result is stored under the key the indexer derives from it, not the key passed in,
            // and it replaces any value stored by another thread in the meantime.
            item = fetch();
            AddOrUpdate(item);
            return item;
        }

        public override List<T> GetAll(string filter = null)
        {
            List<T> list;
            lock (_locker)
            {
                if (filter == null)
                {
                    list = _items.Values.ToList();
                }
                else
                {
                    // Parsed and compiled on each call; the result is a copy, so later changes to
                    // the cache don't affect it.
                    var query = DynamicExpression.ParseLambda<T, bool>(filter).Compile();
                    list = _items.Values.Where(query).ToList();
                }
            }
            return list;
        }
    }
}
