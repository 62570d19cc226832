/*
 * Declares a read-only keyed cache (count, lookup by key, list with an optional filter string) and
 * a writable one. The writable one adds add, update, add-or-update, delete and get-or-add. The Try
 * forms return a bool.
 */
using System;
using System.Collections.Generic;

namespace Gartabex
{
    public interface ICache<TKey, T>
    {
        int Count { get; }
        T Get(TKey key);
        List<T> GetAll(string filter = null);
    }

    public interface IDataCache<TKey, T> : ICache<TKey, T>
    {
        void Add(T item);
        bool TryAdd(T item);
        void Update(T item);
        bool TryUpdate(T item);
        void AddOrUpdate(T item);
        void AddOrUpdate(TKey key, Func<T> create, Func<T, T> update);
        void Delete(T item);
        void Delete(TKey key);
        T GetOrAdd(TKey key, Func<T> fetch);
    }
}
