/*
 * Gives keyed caches one shared front. Subclasses implement storage behind the abstract members,
 * while this base turns TryAdd and TryUpdate into throwing Add and Update and routes item-based
 * calls through the key selector. Subclasses fire the onAdd, onUpdate and onDelete hooks after
 * they change storage.
 */
using System;
using System.Collections.Generic;
using System.Linq.Dynamic;

namespace Gartabex
{
    public abstract class DataCache<TKey, T> : IDataCache<TKey, T>, ICache<TKey, T>
    {
        protected Func<T, TKey> _key { get; }
        protected Action<T, TKey> onAdd;
        protected Action<T, TKey> onUpdate;
        protected Action<T> onDelete;

        public DataCache(Func<T, TKey> indexer)
        {
            _key = indexer;
        }

        public void Add(T item)
        {
            // Throws when the key is already present, as decided by the subclass's TryAdd.
            if (!TryAdd(item))
                throw new ArgumentException("Duplicate key.");
        }

        public void Update(T item)
        {
            if (!TryUpdate(item))
                throw new KeyNotFoundException();
        }

        public void AddOrUpdate(T item)
        {
            // Both delegates return item, so the stored value is replaced whatever was there
            // before.
            AddOrUpdate(_key(item), () => item, (x) => item);
        }

        public void Delete(T item)
        {
            Delete(_key(item));
        }

        public abstract int Count { get; }
        public abstract bool TryAdd(T item);
        public abstract bool TryUpdate(T item);
        public abstract void AddOrUpdate(TKey key, Func<T> create, Func<T, T> update);
        public abstract void Delete(TKey key);
        public abstract T Get(TKey key);
        public abstract T GetOrAdd(TKey key, Func<T> fetch);
        public abstract List<T> GetAll(string filter = null);
    }
}
