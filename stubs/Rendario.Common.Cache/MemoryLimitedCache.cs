// Stand-in for the maker's Rendario.Common.Cache assembly: a keyed cache whose items' sizes add
// up to at most a byte limit; adding past it evicts the least recently used items.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Common.Cache
{
    public abstract class MemoryLimitedCache<T> : IDisposable where T : class, IDisposable
    {
        private readonly object syncRoot = new object();
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        private long lastUse;

        private sealed class Entry
        {
            public SharedDisposable<T> Shared;
            public long Size;
            public long LastUse;
        }

        protected MemoryLimitedCache(long maximumCacheSize)
        {
            MaximumCacheSize = maximumCacheSize;
        }

        protected abstract long SizeOf(T item);

        public long MaximumCacheSize { get; }

        public long CurrentCacheSize { get; private set; }

        /// <summary>False when the item alone is larger than the cache, or the key is taken.</summary>
        public bool Add(string key, T item)
        {
            lock (syncRoot)
            {
                long size = SizeOf(item);
                if (size > MaximumCacheSize || entries.ContainsKey(key))
                {
                    return false;
                }
                while (CurrentCacheSize + size > MaximumCacheSize)
                {
                    var oldest = entries.OrderBy(e => e.Value.LastUse).First();
                    Remove(oldest.Key);
                }
                entries.Add(key, new Entry { Shared = new SharedDisposable<T>(item), Size = size, LastUse = ++lastUse });
                CurrentCacheSize += size;
                return true;
            }
        }

        /// <summary>A reference to the cached item, to be disposed after use; null when absent.</summary>
        public Reference<T> Get(string key)
        {
            lock (syncRoot)
            {
                if (!entries.TryGetValue(key, out var entry))
                {
                    return null;
                }
                entry.LastUse = ++lastUse;
                return entry.Shared.AddReference();
            }
        }

        /// <summary>Drops the item; it is disposed once no reference to it is held.</summary>
        public bool Remove(string key)
        {
            lock (syncRoot)
            {
                if (!entries.TryGetValue(key, out var entry))
                {
                    return false;
                }
                entries.Remove(key);
                CurrentCacheSize -= entry.Size;
                entry.Shared.Dispose();
                return true;
            }
        }

        public void Dispose()
        {
            lock (syncRoot)
            {
                foreach (var key in entries.Keys.ToList())
                {
                    Remove(key);
                }
            }
        }
    }
}
