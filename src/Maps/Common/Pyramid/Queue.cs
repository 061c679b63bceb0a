using System.Collections.Generic;
using System.Threading;

namespace Maps.Common.Pyramid
{
    /// <summary>
    /// The request queue of the tile workers: items are found by key, and the one queued last is
    /// served first, so the tiles asked for last are loaded first. QueueNotEmpty is set while any
    /// item is queued. Callers lock the queue themselves.
    /// </summary>
    public class Queue<K, V> where V : class, Queue<K, V>.IQueueItem
    {
        public interface IQueueItem
        {
            K Key { get; }
        }

        private readonly List<V> items = new List<V>();
        private readonly ManualResetEvent queueNotEmpty = new ManualResetEvent(false);

        public WaitHandle QueueNotEmpty => queueNotEmpty;

        public int Count => items.Count;

        /// <summary>The queued item with the key; null when there is none.</summary>
        public V Get(K key)
        {
            return items.Find(item => EqualityComparer<K>.Default.Equals(item.Key, key));
        }

        /// <summary>The item queued last, which is served next; null when the queue is empty.</summary>
        public V GetLast()
        {
            return items.Count > 0 ? items[items.Count - 1] : null;
        }

        public void Push(V item)
        {
            Add(item);
        }

        public void Add(V item)
        {
            items.Add(item);
            queueNotEmpty.Set();
        }

        public bool Remove(V item)
        {
            bool removed = items.Remove(item);
            UpdateSignal();
            return removed;
        }

        public bool Remove(K key)
        {
            bool removed = items.RemoveAll(item => EqualityComparer<K>.Default.Equals(item.Key, key)) > 0;
            UpdateSignal();
            return removed;
        }

        private void UpdateSignal()
        {
            if (items.Count == 0)
            {
                queueNotEmpty.Reset();
            }
        }
    }
}
