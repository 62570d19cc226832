/*
 * Keeps a client-side copy of keyed items in recency order and updates it by polling a diff
 * source. Configuration supplies how to key an item, how to fetch one missing item, and how to
 * fetch the changes since a diff id. Start runs Refresh on a timer; each Refresh applies deletes,
 * then adds, then changes, and stores the returned id for the next call. Get falls back to Fetch
 * on a miss. When MaxSize is positive, reads and inserts move items to the front and the tail is
 * trimmed. _items and _lookup are changed together under _locker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic;
using System.Threading;

namespace Gartabex
{
    public class ClientCache<TKey, T> : ICache<TKey, T>, IDisposable
    {
        private LinkedList<T> _items;
        /// <summary>
        /// Maps each key to its node in _items, so lookups and moves to the front need no scan;
        /// each node in _items has one entry here.
        /// </summary>
        private Dictionary<TKey, LinkedListNode<T>> _lookup;
        private Configuration _cfg;

        protected object _locker = new object();
        private Timer _timer;
        /// <summary>
        /// Last diff id applied; it is passed to Diff so that only later actions come back.
        /// </summary>
        private long _diffId;
        private bool disposedValue;

        public ClientCache(Configuration config, Func<IEnumerable<T>> initializer = null)
        {
            _cfg = config;
            if (config.Index == null || config.Fetch == null || config.Diff == null)
                throw new ArgumentException("Invalid configuration.");

            _items = new LinkedList<T>((initializer ?? (() => new List<T>()))());
            // Duplicate keys from the initializer make the Add below throw.
            _lookup = new Dictionary<TKey, LinkedListNode<T>>(config.Comparer ?? EqualityComparer<TKey>.Default);

            LinkedListNode<T> node = _items.First;
            while (node != null)
            {
                _lookup.Add(_cfg.Index(node.Value), node);
                node = node.Next;
            }
            // Zero or negative means no limit; otherwise the limit is raised to at least the
            // initial count so the initial load isn't trimmed (MaxSize 100 with 150 initial items
            // becomes 150). This writes into the Configuration object the caller passed in.
            _cfg.MaxSize = config.MaxSize <= 0 ? 0 : Math.Max(config.MaxSize, _items.Count);
        }

        public void Start(int interval = 5000)
        {
            if (_timer != null)
                return;
            // Reset to 0 so the first tick asks for everything the source still holds.
            _diffId = 0;
            _timer = new Timer((x) =>
            {
                try
                {
                    // Exceptions are swallowed so that a failing Diff doesn't stop the timer. The
                    // next tick retries from the same _diffId, because Refresh updates it only
                    // after Diff returns.
                    Refresh();
                }
                catch
                {
                }
            });
            // A due time of 0 runs the first refresh at once, then every interval milliseconds.
            _timer.Change(0, interval);
        }

        public void Stop()
        {
            if (_timer == null)
                return;
            _timer.Dispose();
            _timer = null;
        }

        public void Refresh()
        {
            // Diff runs outside the lock, so a slow source doesn't block readers.
            var diff = _cfg.Diff(_diffId);
            _diffId = long.Parse(diff.DiffId);
            lock (_locker)
            {
                // Order matters: a key deleted and re-added in one diff is removed first and then
                // added back. Changed only replaces items already cached, so a change to a key not
                // cached here is ignored.
                foreach (TKey item in diff.Deleted)
                    delete(item);
                foreach (T item in diff.Added)
                    add(item);
                foreach (T item in diff.Changed)
                    update(item);
            }
            ensureMaxSize();
        }

        private void ensureMaxSize()
        {
            if (_cfg.MaxSize <= 0)
                return;
            lock (_locker)
            {
                while (_items.Count > _cfg.MaxSize)
                {
                    T last = _items.Last.Value;
                    _lookup.Remove(_cfg.Index(last));
                    _items.RemoveLast();
                }
            }
        }

        /// <summary>
        /// Called only from Refresh, inside its lock. An existing key is left as it is, so an Add
        /// for a key already cached does not replace it.
        /// </summary>
        private void add(T item)
        {
            TKey key = _cfg.Index(item);
            if (_lookup.ContainsKey(key))
                return;
            _items.AddFirst(item);
            _lookup.Add(key, _items.First);
        }

        /// <summary>
        /// Moves the node to the front, so updated items are the last to be trimmed.
        /// </summary>
        private void update(T item)
        {
            TKey key = _cfg.Index(item);
            lock (_locker)
            {
                LinkedListNode<T> node;
                if (!_lookup.TryGetValue(key, out node))
                    return;
                _items.Remove(node);
                _items.AddFirst(node);
                node.Value = item;
            }
        }

        private void delete(TKey key)
        {
            lock (_locker)
            {
                LinkedListNode<T> node;
                if (_lookup.TryGetValue(key, out node))
                {
                    _lookup.Remove(key);
                    _items.Remove(node);
                }
            }
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public T Get(TKey key)
        {
            LinkedListNode<T> node;
            lock (_locker)
            {
                _lookup.TryGetValue(key, out node);
                if (node == null)
                {
                    // Fetch is called while the lock is held. A result equal to default (null for
                    // reference types) is not cached and is returned as it is.
                    node = new LinkedListNode<T>(_cfg.Fetch(key));
                    if (!EqualityComparer<T>.Default.Equals(node.Value, default(T)))
                    {
                        _items.AddFirst(node);
                        _lookup.Add(key, node);
                    }
                }
                else if (_cfg.MaxSize > 0)
                {
                    _items.Remove(node);
                    _items.AddFirst(node);
                }
            }
            ensureMaxSize();
            return node.Value;
        }

        public List<T> GetAll(string filter = null)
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
                    // The filter is a System.Linq.Dynamic expression over T's members, such as
                    // "Price > 10". It is parsed and compiled on every call, and the list is a
                    // copy taken under the lock.
                    var query = DynamicExpression.ParseLambda<T, bool>(filter).Compile();
                    list = _items.Where(query).ToList();
                }
            }
            return list;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _timer?.Dispose();
                }
                _timer = null;
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public class Configuration
        {
            public Func<T, TKey> Index { get; set; }
            public Func<TKey, T> Fetch { get; set; }
            public Func<long, Diff<T, TKey>> Diff { get; set; }
            public int MaxSize { get; set; }
            public IEqualityComparer<TKey> Comparer { get; set; }
        }
    }
}
