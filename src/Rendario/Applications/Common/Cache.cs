/*
 * Keeps objects in memory under string keys and evicts the least recently used ones when their
 * summed size would pass a capacity. A derived class supplies GetSize, and each Entry records that
 * size once at Add time along with a last-used timestamp that reading Value refreshes. Add,
 * Remove, RemoveAll, Get and Contains all lock the dictionary and keep used equal to the sum of
 * stored sizes. Add calls EnsureSpaceFor before inserting, so room is made by dropping the oldest
 * entries first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.Common
{
    /// <summary>
    /// this class stores resources in memory for quick access, and also does size limit and lru discard
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class Cache<T> : IDisposable
        where T : class
    {
        /// <summary>
        /// Pairs a cached value with its size and last-use time; only reading Value counts as a
        /// use, not reading Size or LastUsed.
        /// </summary>
        protected class Entry
        {
            private T val;

            public Entry(T val, long size)
            {
                this.val = val;
                this.Size = size;
                this.LastUsed = DateTime.Now;
            }

            public void Touch()
            {
                LastUsed = DateTime.Now;
            }

            public T Value
            {
                get { Touch(); return val; }
            }

            public long Size
            {
                get;
                private set;
            }

            public DateTime LastUsed
            {
                get;
                private set;
            }
        }

        /// <summary>
        /// Must return the size in the same unit as capacity; it is read once per Add and never
        /// recomputed.
        /// </summary>
        protected abstract long GetSize(T val);

        private Dictionary<string, Entry> entries;
        private long capacity;
        /// <summary>
        /// Sum of Size over all stored entries; every insertion and removal adjusts it so eviction
        /// can compare it with capacity.
        /// </summary>
        private long used;

        public Cache(long capacity)
        {
            this.capacity = capacity;
            this.entries = new Dictionary<string, Entry>();
            this.used = 0;
        }

        public void Add(string key, T val)
        {
            lock (entries)
            {
                // A replaced key gives back its old size before the space check, so the old value
                // is never counted alongside the new one.
                if (entries.Keys.Contains(key))
                {
                    var removeEntry = entries[key];
                    entries.Remove(key);
                    used -= removeEntry.Size;
                }
                var rec = new Entry(val, GetSize(val));
                // If the entry is larger than capacity, every other entry is evicted and it is
                // still stored, leaving used above capacity.
                EnsureSpaceFor(rec);
                entries.Add(key, rec);
                used += rec.Size;
            }
        }

        public void Remove(string key)
        {
            lock (entries)
            {
                if (entries.Keys.Contains(key))
                {
                    used -= entries[key].Size;
                    entries.Remove(key);
                }
            }
        }

        public void RemoveAll(Predicate<string> removePredicate)
        {
            lock (entries)
            {
                // The keys are copied to a list so entries can be removed during the loop.
                foreach (var key in entries.Keys.ToList())
                {
                    if (removePredicate(key))
                    {
                        used -= entries[key].Size;
                        entries.Remove(key);
                    }
                }
            }
        }

        public T Get(string key)
        {
            lock (entries)
            {
                Entry rec;
                if (entries.TryGetValue(key, out rec))
                {
                    return rec.Value; //this touches
                }
                else
                {
                    return null;
                }
            }
        }

        public bool Contains(string key)
        {
            lock (entries)
            {
                return entries.Keys.Contains(key);
            }
        }

        public void ChangeCapacityTo(long newCapacity)
        {
            this.capacity = newCapacity;
            // Passing 0 evicts just enough old entries for used to fit the new capacity.
            EnsureSpaceFor(0);
        }

        private void EnsureSpaceFor(Entry rec)
        {
            EnsureSpaceFor(rec.Size);
        }

        private void EnsureSpaceFor(long size)
        {
            lock (entries)
            {
                long needed = size + used - capacity;
                if (needed > 0)
                {
                    // orderby reads and sorts all keys before yielding the first, so removing
                    // entries inside the loop does not disturb it. The oldest LastUsed comes
                    // first. Example: with capacity 100 and used 80, adding 30 gives needed 10;
                    // entries of 6 and 5 are dropped, oldest first, and the loop stops at needed
                    // -1.
                    var keys = from k in entries.Keys orderby entries[k].LastUsed select k;
                    foreach (var key in keys)
                    {
                        var rec = entries[key];
                        entries.Remove(key);
                        used -= rec.Size;
                        needed -= rec.Size;
                        if (needed <= 0)
                        {
                            break;
                        }
                    }
                }
            }
        }
      
        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    entries.Clear();
                    entries = null;
                }
                disposed = true;
            }
        }

        ~Cache()
        {
            if (!disposed)
            {
                Dispose(false);
            }
        }

        private bool disposed = false;

        #endregion
    }
}
