/*
 * Keeps disposable items of type T under string keys within a budget measured by the abstract
 * SizeOf, wrapping each in a SharedDisposable that hands out Reference objects through Get. Add
 * evicts and disposes the least recently accessed entries until the newcomer fits. GetFreeItem
 * lets a caller take an unreferenced, long-unused, suitable item out of the cache for reuse
 * instead of allocating a new one. Every public operation on the dictionary locks cacheSyncRoot,
 * and the virtual On* hooks run inside that lock. After Dispose the dictionary is null, so the
 * cache must not be used.
 */
namespace Maps.Common.Various
{
    using System;
    using System.Collections.Generic;
    using Maps.Common.Properties;
    using Rendario.Common;
    using Rendario.Common.Cache;

    public abstract class PerseusMemoryLimitedCache<T> : IDisposable
        where T : class, IDisposable
    {
        /// <summary>
        /// One lock guards the dictionary, CurrentCacheSize and the marked flags. Monitor locks are
        /// re-entrant, so nested use such as AverageItemSize inside GetFreeItem works.
        /// </summary>
        private readonly object cacheSyncRoot = new object();

        //The cached object for each uniqueKey stored in a shared disposable object. The shared disposable objects
        //objects keeps reference count for each object. The cache uses its own (first) reference. Therefore, a clients
        //can remove their reference after they have finished using the object. As soon as the last reference has been
        //removed the item becomes suitable for recycling.
        private Dictionary<string, CacheEntry> cache = new Dictionary<string, CacheEntry>();
        /// <summary>
        /// Budget in the units returned by SizeOf.
        /// </summary>
        private long maximumCacheSize;
        private bool disposed = false;

        /// <summary>
        /// GetFreeItem calls this inside the lock while enumerating the dictionary, so it must not
        /// add, remove or move cache entries.
        /// </summary>
        public delegate bool IsItemSuitableDelegate(T item);

        protected PerseusMemoryLimitedCache(long maximumCacheSize)
        {
            this.maximumCacheSize = maximumCacheSize;
        }

        protected abstract long SizeOf(T item);

        /// <summary>
        /// Disposes every entry; unlike Remove, the per-entry OnRemoved hook is not called here,
        /// only OnCleared.
        /// </summary>
        public void Clear()
        {
            lock (cacheSyncRoot)
            {
                foreach (CacheEntry cacheEntry in cache.Values)
                {
                    cacheEntry.Dispose();
                }
                cache.Clear();
                CurrentCacheSize = 0;

                OnCleared();
            }
        }

        protected virtual void OnCleared()
        { }

        /// <summary>
        /// Returns a value indicating whether or not the cache contains the item with the specified key.
        /// </summary>
        /// <param name="uniqueKey"></param>
        /// <returns></returns>
        public bool IsCached(string uniqueKey)
        {
            bool isCached = false;
            lock (cacheSyncRoot)
            {
                if (cache.ContainsKey(uniqueKey))
                {
                    isCached = true;
                }
            }
            return isCached;
        }

        /// <summary>
        /// Returns a value indicating whether or not the cache contains the specified item.
        /// If so, cacheKey contains the key for the item.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="cacheKey"></param>
        /// <returns></returns>
        public bool IsCached(T item, out string cacheKey)
        {
            cacheKey = null;
            lock (cacheSyncRoot)
            {
                // Linear scan using Equals, which is reference equality unless T overrides it. If
                // several keys hold equal items, whichever the dictionary enumerates first is
                // returned.
                foreach (KeyValuePair<string, CacheEntry> kvp in cache)
                {
                    if (kvp.Value.Item.Equals(item))
                    {
                        cacheKey = kvp.Key;
                        break;
                    }
                }
            }

            return cacheKey != null;
        }

        /// <summary>
        /// Returns null for an unknown key. A hit adds a reference for the caller and refreshes
        /// LastAccessed, which moves the entry to the back of the eviction order and restarts its
        /// GetFreeItem protection window.
        /// </summary>
        public Reference<T> Get(string uniqueKey)
        {
            Reference<T> itemReference = null;
            lock (cacheSyncRoot)
            {
                if (cache.ContainsKey(uniqueKey))
                {
                    CacheEntry cacheEntry = cache[uniqueKey];
                    itemReference = cacheEntry.AddReference();
                    cacheEntry.LastAccessed = DateTime.Now;
                }
            }

            return itemReference;
        }

        /// <summary>
        /// Returns true when the key already exists, but keeps the stored entry and leaves item
        /// unstored and undisposed. Example with MaximumCacheSize 100 and CurrentCacheSize 80: a
        /// 120-unit item is refused with false, while a 30-unit item makes EnsureCacheSpace release
        /// the oldest entries until at most 70 remain, and then it is stored.
        /// </summary>
        public bool Add(string uniqueKey, T item)
        {
            lock (cacheSyncRoot)
            {
                if (!cache.ContainsKey(uniqueKey))
                {
                    CacheEntry newEntry = new CacheEntry(item, SizeOf(item));
                    // This enables us to have a large enough cache size to fit a single item
                    // If such an entry is bigger than the cache, it will not be added.
                    if (newEntry.MemorySize > MaximumCacheSize)
                    {
                        return false;
                    }

                    // Eviction runs before the entry is inserted, so the newcomer cannot evict
                    // itself.
                    EnsureCacheSpace(newEntry);
                    cache.Add(uniqueKey, newEntry);
                    // The size is summed afresh rather than incremented because ReleaseCacheItems
                    // drops entries without updating CurrentCacheSize.
                    CurrentCacheSize = CalcCacheSize();
                    OnAdded(uniqueKey, item);
                }
            }
            return true;
        }

        protected virtual void OnAdded(string uniqueKey, T item)
        { }

        /// <summary>
        /// Re-keys an entry, keeping its item, size and LastAccessed. Returns false if srcKey is
        /// missing or destKey is already taken.
        /// </summary>
        public bool Move(string srcKey, string destKey)
        {
            lock (cacheSyncRoot)
            {
                if (cache.ContainsKey(srcKey) && !cache.ContainsKey(destKey))
                {
                    CacheEntry entry = cache[srcKey];
                    cache.Remove(srcKey);
                    cache.Add(destKey, entry);

                    OnMoved(srcKey, destKey);

                    return true;
                }
            }
            return false;
        }

        protected virtual void OnMoved(string srcKey, string destKey)
        { }

        /// <summary>
        /// Exchanges the entries under two existing keys, and sizes and access times travel with
        /// the entries.
        /// </summary>
        public bool Swap(string key1, string key2)
        {
            lock (cacheSyncRoot)
            {
                if (cache.ContainsKey(key1) && cache.ContainsKey(key2))
                {
                    CacheEntry entry1 = cache[key1];
                    cache.Remove(key1);
                    CacheEntry entry2 = cache[key2];
                    cache.Remove(key2);
                    cache.Add(key1, entry2);
                    cache.Add(key2, entry1);

                    OnSwapped(key1, key2);

                    return true;
                }
            }
            return false;
        }

        protected virtual void OnSwapped(string key1, string key2)
        { }

        public bool Remove(string uniqueKey)
        {
            bool removed = false;
            lock (cacheSyncRoot)
            {
                if (cache.ContainsKey(uniqueKey))
                {
                    // Disposing the entry releases the cache's own share before its size is
                    // subtracted and the key removed.
                    cache[uniqueKey].Dispose();
                    CurrentCacheSize -= cache[uniqueKey].MemorySize;
                    removed = cache.Remove(uniqueKey);
                    OnRemoved(uniqueKey);
                }
            }
            return removed;
        }

        protected virtual void OnRemoved(string uniqueKey)
        { }

        /// <summary>
        /// Protects items accessed within the last 15 seconds.
        /// </summary>
        public T GetFreeItem(IsItemSuitableDelegate isItemSuitable)
        {
            return GetFreeItem(isItemSuitable, TimeSpan.FromSeconds(15));
        }

        /// <summary>
        /// Returns null (the default for a class T) while the budget could still fit one more
        /// average-sized item, telling the caller to allocate. With a budget of 100 and 4 items
        /// totalling 80, the average is 20 and 100 ≤ 100, so the result is null. At 90 the average
        /// is 22 and 112 &gt; 100, so a search runs. The oldest qualifying entry is removed and its
        /// item returned undisposed for the caller to own.
        /// </summary>
        public T GetFreeItem(IsItemSuitableDelegate isItemSuitable, TimeSpan protectedTime)
        {
            DateTime protectedFromTime = DateTime.Now - protectedTime; // Do not remove items that have been accessed after this point

            T itemToReuse = default(T);

            lock (cacheSyncRoot)
            {
                if (AverageItemSize + CurrentCacheSize <= maximumCacheSize)
                {
                    return default(T);
                }

                // Mark all free items that are old enough and suitable for reuse
                foreach (KeyValuePair<string, CacheEntry> entryKvp in cache)
                {
                    // IsFree requires the shared reference count to be exactly 1.
                    if (entryKvp.Value.IsFree() && entryKvp.Value.LastAccessed < protectedFromTime && isItemSuitable(entryKvp.Value.Item))
                    {
                        entryKvp.Value.Mark();
                    }
                    else
                    {
                        entryKvp.Value.Unmark();
                    }
                }

                // Find the oldest of marked items
                string oldestKey = null;
                CacheEntry oldestEntry = null;
                // The sentinel is a month ahead, so any real LastAccessed compares earlier.
                DateTime oldestTime = DateTime.Now.AddMonths(1);
                foreach (KeyValuePair<string, CacheEntry> entryKvp in cache)
                {
                    if (entryKvp.Value.IsMarked() && entryKvp.Value.LastAccessed < oldestTime)
                    {
                        oldestTime = entryKvp.Value.LastAccessed;
                        oldestKey = entryKvp.Key;
                        oldestEntry = entryKvp.Value;
                    }
                }

                // Unmark all unused items
                foreach (KeyValuePair<string, CacheEntry> entryKvp in cache)
                {
                    entryKvp.Value.Unmark();
                }

                if (oldestKey != null)
                {
                    itemToReuse = oldestEntry.Item;
                    CurrentCacheSize -= oldestEntry.MemorySize;
                    cache.Remove(oldestKey);

                    OnRemoved(oldestKey);
                }
            }

            return itemToReuse;
        }

        /// <summary>
        /// Integer mean of the tracked size per entry, and 0 for an empty cache; for example, 90
        /// over 4 entries gives 22.
        /// </summary>
        private long AverageItemSize
        {
            get
            {
                lock (cacheSyncRoot)
                {
                    if (cache.Count == 0)
                    {
                        return 0;
                    }
                    return CurrentCacheSize / cache.Count;
                }
            }
        }

        /// <summary>
        /// Maintained by Add, Remove, GetFreeItem and Clear. During evictions in ReleaseCacheItems
        /// it can exceed the actual sum of entries until Add recomputes it.
        /// </summary>
        public long CurrentCacheSize
        {
            get; private set;
        }

        public long MaximumCacheSize
        {
            get { return maximumCacheSize; }
            set
            {
                lock (cacheSyncRoot)
                {
                    maximumCacheSize = value;
                }
            }
        }

        /// <summary>
        /// Returns all the keys currently stored in the cache.
        /// </summary>
        public IEnumerable<string> Keys
        {
            get
            {
                lock (cacheSyncRoot)
                {
                    // Returns a copy, so callers can enumerate it outside the lock while the cache
                    // changes.
                    return new List<string>(cache.Keys);
                }
            }
        }

        #region Cache management methods
        /// <summary>
        /// Callers must hold the lock.
        /// </summary>
        private long CalcCacheSize()
        {
            long size = 0;
            foreach (CacheEntry cacheValue in cache.Values)
            {
                size += cacheValue.MemorySize;
            }
            return size;
        }

        private void EnsureCacheSpace(CacheEntry newEntry)
        {
            if (CurrentCacheSize + newEntry.MemorySize > MaximumCacheSize)
            {
                // The target leaves exactly enough room for the new entry: a budget of 100 and a
                // 30-unit entry give a target of 70.
                ReleaseCacheItems(MaximumCacheSize - newEntry.MemorySize);
            }
        }

        private void ReleaseCacheItems(long targetSize)
        {
            if (targetSize < 0)
            {
                targetSize = 0;
            }
            long newSize = CurrentCacheSize;
            // Each pass removes the least recently accessed entry, fires OnRemoved and then
            // disposes it. If the dictionary runs empty before the target is reached, newSize is
            // forced to 0 to end the loop.
            while (newSize > targetSize)
            {
                //Remove the oldest entry (based on last access time)
                string oldestKey = GetOldestEntry();

                if (oldestKey != null)
                {
                    CacheEntry value = cache[oldestKey];
                    newSize -= value.MemorySize;
                    cache.Remove(oldestKey);

                    OnRemoved(oldestKey);

                    value.Dispose();
                }
                else
                {
                    newSize = 0;
                }
            }
        }

        /// <summary>
        /// Returns the key with the earliest LastAccessed, or null when the cache is empty. The
        /// sentinel a day ahead lies after every real access time, and on ties the first key
        /// enumerated wins.
        /// </summary>
        private string GetOldestEntry()
        {
            string oldestKey = null;
            DateTime oldestTime = DateTime.Now.AddDays(1);
            foreach (KeyValuePair<string, CacheEntry> kvp in cache)
            {
                if (kvp.Value.LastAccessed < oldestTime)
                {
                    oldestTime = kvp.Value.LastAccessed;
                    oldestKey = kvp.Key;
                }
            }
            return oldestKey;
        }
        #endregion Cache management methods

        /// <summary>
        /// Pairs one cached item with its size, last access time and a transient mark used by
        /// GetFreeItem, and wraps the item in a SharedDisposable with a fresh Guid.
        /// </summary>
        private sealed class CacheEntry : IDisposable
        {
            private readonly SharedDisposable<T> sharedDisposable;
            private bool marked = false;

            public CacheEntry(T item, long memorySize)
            {
                sharedDisposable = new SharedDisposable<T>(item, Guid.NewGuid());
                this.MemorySize = memorySize;
                // New entries start as the most recently accessed, so they are the last to be
                // evicted.
                this.LastAccessed = DateTime.Now;
                this.marked = false;
            }

            public T Item
            {
                get { return sharedDisposable.Resource; }
            }

            public bool IsMarked()
            {
                return marked;
            }

            public void Mark()
            {
                marked = true;
            }

            public void Unmark()
            {
                marked = false;
            }

            public bool IsFree()
            {
                return (sharedDisposable.GetNumReferences() == 1);
            }

            public long MemorySize
            {
                get; private set;
            }

            public DateTime LastAccessed
            {
                get; set;
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            public void Dispose(bool disposing)
            {
                if (disposing)
                {
                    sharedDisposable.Dispose();
                }
            }

            public Reference<T> AddReference()
            {
                return sharedDisposable.AddReference();
            }
        }

        #region Implementation of IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs once. With disposing true it disposes every entry and calls OnCleared; from the
        /// finalizer it leaves the entries alone, since they are managed objects that may already
        /// be finalized. In both cases the dictionary is set to null.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                lock (cacheSyncRoot)
                {
                    disposed = true;
                    if (disposing && cache != null)
                    {
                        foreach (KeyValuePair<string, CacheEntry> kvp in cache)
                        {
                            kvp.Value.Dispose();
                        }
                        cache.Clear();
                        OnCleared();
                    }
                    cache = null;
                }
            }
        }

        ~PerseusMemoryLimitedCache()
        {
            Dispose(false);
        }
        #endregion
    }
}
