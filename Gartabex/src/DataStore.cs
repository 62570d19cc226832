/*
 * Keeps a keyed cache of items mirrored in a JSON file in the program's folder. The base cache is
 * given a loader that reads the file's list, or an empty list when the file is missing. The add,
 * update and delete hooks set in the constructor each rewrite the whole file with the current
 * items. Selectors registered with WithUnique add a check to TryAdd and TryUpdate that refuses an
 * item clashing with an item under another key. Saving and these checks hold the shared _locker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Gartabex
{
    /// <summary>
    /// A FixedDataCache kept in a JSON file beside the program: loaded at start, saved on each
    /// change.
    /// </summary>
    public class DataStore<T, TKey> : FixedDataCache<TKey, T>
    {
        private string _path;
        private List<Func<T, object>> _uniques = new List<Func<T, object>>();

        /// <summary>
        /// Each of the three hooks calls save, so every add, update or delete the base reports is
        /// written to the file at once.
        /// </summary>
        public DataStore(Func<T, TKey> indexer, string fileName)
            : base(indexer, () => JsonConfigurationManager.Read(pathOf(fileName), new List<T>()))
        {
            _path = pathOf(fileName);
            onAdd = (x, key) => save();
            onUpdate = (x, key) => save();
            onDelete = x => save();
        }

        private static string pathOf(string fileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }

        private void save()
        {
            lock (_locker)
                JsonConfigurationManager.Write(_items.Values.ToList(), _path);
        }

        /// <summary>
        /// Refuses an item whose value of the selector another item already has.
        /// </summary>
        public DataStore<T, TKey> WithUnique(Func<T, object> selector)
        {
            _uniques.Add(selector);
            return this;
        }

        /// <summary>
        /// True when no item under a different key gives an object.Equals-equal value for any
        /// selector; skipping the item's own key lets an update keep its value. With no selectors
        /// this is always true. Two null values count as equal, so they clash. Example: with
        /// WithUnique(x =&gt; x.Name), adding Name "A" under key 2 fails while key 1 holds Name
        /// "A".
        /// </summary>
        private bool unique(T item)
        {
            TKey key = _key(item);
            return !_items.Any(x => !_items.Comparer.Equals(x.Key, key)
                                    && _uniques.Any(u => Equals(u(x.Value), u(item))));
        }

        /// <summary>
        /// The check and the insert run under one lock, so no other TryAdd or TryUpdate can come
        /// between them.
        /// </summary>
        public override bool TryAdd(T item)
        {
            lock (_locker)
                return unique(item) && base.TryAdd(item);
        }

        public override bool TryUpdate(T item)
        {
            lock (_locker)
                return unique(item) && base.TryUpdate(item);
        }

        /// <summary>
        /// Each item goes through Add on its own, so each one triggers its own save.
        /// </summary>
        public void Create(IEnumerable<T> items)
        {
            foreach (T item in items)
                Add(item);
        }

        public void Update(IEnumerable<T> items)
        {
            foreach (T item in items)
                Update(item);
        }

        /// <summary>
        /// ToList takes a snapshot first, so a lazy sequence built over this store is not
        /// enumerated while Delete changes it.
        /// </summary>
        public void Delete(IEnumerable<TKey> keys)
        {
            foreach (TKey key in keys.ToList())
                Delete(key);
        }

        /// <summary>
        /// Clearing _items directly runs no delete hook per item; the single save then writes an
        /// empty list.
        /// </summary>
        public void Clear()
        {
            lock (_locker)
            {
                _items.Clear();
                save();
            }
        }

        /// <summary>
        /// A method of the same name hides the base Count property.
        /// </summary>
        public new int Count()
        {
            return base.Count;
        }
    }
}
