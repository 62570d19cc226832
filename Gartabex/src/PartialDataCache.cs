/*
 * Keeps keyed items in a size-limited cache that discards the least recently used entry. A linked
 * list holds the items with the most recently touched at the front, and _lookup maps each key to
 * its node; both change together under _locker. Adds and updates, and reads too when MaxSize is
 * positive, move an entry to the front. ensureMaxSize then removes from the tail and reports
 * removals through onDelete, just like explicit deletes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic;

namespace Gartabex
{
    public class PartialDataCache<TKey, T> : DataCache<TKey, T>
    {
        protected object _locker = new object();

        protected LinkedList<T> _items { get; private set; }
        protected Dictionary<TKey, LinkedListNode<T>> _lookup { get; private set; }

        /// <summary>
        /// Zero or negative turns off eviction; the setter is public, so the limit can change after
        /// construction.
        /// </summary>
        public int MaxSize { get; set; }

        public PartialDataCache(
            Func<T, TKey> indexer,
            Func<IEnumerable<T>> initializer = null,
            IEqualityComparer<TKey> keyComparer = null,
            int size = 10000) : base(indexer)
        {
            initializer = initializer ?? (() => new List<T>());
            _items = new LinkedList<T>(initializer());
            _lookup = new Dictionary<TKey, LinkedListNode<T>>(keyComparer ?? EqualityComparer<TKey>.Default);

            LinkedListNode<T> node = _items.First;
            while (node != null)
            {
                _lookup.Add(_key(node.Value), node);
                node = node.Next;
            }
            // Raised to at least the initial count: size 10000 with 12000 initial items gives
            // 12000.
            MaxSize = size <= 0 ? 0 : Math.Max(size, _items.Count);
        }

        public override int Count
        {
            get { return _items.Count; }
        }

        public override bool TryAdd(T item)
        {
            TKey key = _key(item);
            lock (_locker)
            {
                if (_lookup.ContainsKey(key))
                    return false;
                _items.AddFirst(item);
                _lookup.Add(key, _items.First);
                onAdd?.Invoke(item, key);
            }
            // Trimming happens after the lock is released; ensureMaxSize takes the lock again.
            ensureMaxSize();
            return true;
        }

        public override bool TryUpdate(T item)
        {
            TKey key = _key(item);
            lock (_locker)
            {
                LinkedListNode<T> node;
                if (!_lookup.TryGetValue(key, out node))
                    return false;
                _items.Remove(node);
                _items.AddFirst(node);
                node.Value = item;
                onUpdate?.Invoke(item, key);
                return true;
            }
        }

        public override void AddOrUpdate(TKey key, Func<T> create, Func<T, T> update)
        {
            lock (_locker)
            {
                LinkedListNode<T> node;
                _lookup.TryGetValue(key, out node);
                if (node != null)
                {
                    // The update delegate runs under the lock, and the node keeps its place in
                    // _lookup while its value is replaced.
                    T nextItem = update(node.Value);
                    _items.Remove(node);
                    _items.AddFirst(node);
                    node.Value = nextItem;
                    onUpdate?.Invoke(nextItem, key);
                }
                else
                {
                    T newItem = create();
                    _items.AddFirst(newItem);
                    _lookup.Add(key, _items.First);
                    onAdd?.Invoke(newItem, key);
                }
            }
            ensureMaxSize();
        }

        public override void Delete(TKey key)
        {
            lock (_locker)
            {
                LinkedListNode<T> node;
                if (_lookup.TryGetValue(key, out node))
                {
                    _lookup.Remove(key);
                    _items.Remove(node);
                    // The removed node still holds its value, so the hook receives the deleted
                    // item.
                    onDelete?.Invoke(node.Value);
                }
            }
        }

        public override T Get(TKey key)
        {
            LinkedListNode<T> node;
            lock (_locker)
            {
                _lookup.TryGetValue(key, out node);
                if (node == null)
                    return default(T);
                // Only a bounded cache tracks recency, so an unbounded one skips the move.
                if (MaxSize > 0)
                {
                    _items.Remove(node);
                    _items.AddFirst(node);
                }
            }
            return node.Value;
        }

        public override T GetOrAdd(TKey key, Func<T> fetch)
        {
            LinkedListNode<T> node;
            lock (_locker)
            {
                if (_lookup.TryGetValue(key, out node))
                {
                    if (MaxSize > 0)
                    {
                        _items.Remove(node);
                        _items.AddFirst(node);
                    }
                    return node.Value;
                }
            }
            // fetch runs outside the lock. The result is stored under the key the indexer derives
            // from it, and storing it may evict the tail entry.
            T item = fetch();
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
                    list = _items.ToList();
                }
                else
                {
                    var query = DynamicExpression.ParseLambda<T, bool>(filter).Compile();
                    list = _items.Where(query).ToList();
                }
            }
            return list;
        }

        private void ensureMaxSize()
        {
            if (MaxSize <= 0)
                return;
            lock (_locker)
            {
                // Removes at most one entry per call. Each insertion adds one, so the count stays
                // at MaxSize once it is reached, while a lowered MaxSize is reached one later
                // insertion at a time.
                if (_items.Count > MaxSize)
                {
                    T last = _items.Last.Value;
                    _lookup.Remove(_key(last));
                    _items.RemoveLast();
                    // Evictions go through the same onDelete hook as Delete, so the hook sees both
                    // in the same way.
                    onDelete?.Invoke(last);
                }
            }
        }
    }
}
