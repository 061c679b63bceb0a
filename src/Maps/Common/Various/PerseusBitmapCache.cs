/*
 * Caches bitmaps by string key within a byte budget enforced by the base memory-limited cache,
 * sizing each bitmap from its pixel format and dimensions. It also keeps a locked list of keys
 * marked invalid, and the base-class hooks keep that list in step as entries are cleared, added,
 * removed, moved or swapped. Invalidating does not evict a bitmap; callers check IsInvalid.
 */
namespace Maps.Common.Various
{
    using System.Drawing;
    using System.Collections.Generic;

    public class PerseusBitmapCache : PerseusMemoryLimitedCache<Bitmap>
    {
        public const long DefaultMaximumCacheSize = 100 * 1024 * 1024; // Default is 100MB

        /// <summary>
        /// Fixed bytes added to every size estimate, so even a null entry counts toward the budget.
        /// </summary>
        const long ImageMemoryOverhead = 1024;

        IList<string> invalidBitmapKeys = new List<string>();

        public PerseusBitmapCache()
            : base(DefaultMaximumCacheSize)
        {
        }

        public PerseusBitmapCache(long maximumCacheSize)
            : base(maximumCacheSize)
        {
        }

        protected override long SizeOf(Bitmap item)
        {
            if (item == null)
            {
                return ImageMemoryOverhead;
            }
            // For example, a 32-bit format gives 4 bytes per pixel, so a 256x256 bitmap counts 4 *
            // 65536 + 1024 = 263,168 bytes.
            return (Image.GetPixelFormatSize(item.PixelFormat) / 8) * item.Width * item.Height + ImageMemoryOverhead;
        }

        protected override void OnCleared()
        {
            lock (invalidBitmapKeys)
            {
                invalidBitmapKeys.Clear();
            }
            base.OnCleared();
        }

        protected override void OnAdded(string uniqueKey, Bitmap item)
        {
            // Re-adding a key clears any stale invalid mark, so a freshly stored bitmap starts
            // valid.
            base.OnAdded(uniqueKey, item);
            lock (invalidBitmapKeys)
            {
                invalidBitmapKeys.Remove(uniqueKey);
            }
        }

        protected override void OnRemoved(string uniqueKey)
        {
            lock (invalidBitmapKeys)
            {
                invalidBitmapKeys.Remove(uniqueKey);
            }
            base.OnRemoved(uniqueKey);
        }

        protected override void OnMoved(string srcKey, string destKey)
        {
            lock (invalidBitmapKeys)
            {
                // The mark moves to the destination key only when the source was marked.
                if (invalidBitmapKeys.Remove(srcKey))
                {
                    invalidBitmapKeys.Add(destKey);
                }
            }
            base.OnMoved(srcKey, destKey);
        }

        protected override void OnSwapped(string key1, string key2)
        {
            lock (invalidBitmapKeys)
            {
                // Both marks are removed before either is re-added crosswise, so each mark ends on
                // the key now holding its bitmap.
                bool key1Invalid = invalidBitmapKeys.Remove(key1);
                if (invalidBitmapKeys.Remove(key2))
                {
                    invalidBitmapKeys.Add(key1);
                }
                if (key1Invalid)
                {
                    invalidBitmapKeys.Add(key2);
                }
            }
            base.OnSwapped(key1, key2);
        }

        public void Invalidate(string key)
        {
            lock (invalidBitmapKeys)
            {
                // Keeps each key listed at most once, so a single Remove fully clears it.
                if (!invalidBitmapKeys.Contains(key))
                {
                    invalidBitmapKeys.Add(key);
                }
            }
        }

        public void InvalidateAll()
        {
            // Each Invalidate call takes the lock on its own.
            foreach (string key in Keys)
            {
                Invalidate(key);
            }
        }

        public bool IsInvalid(string key)
        {
            lock (invalidBitmapKeys)
            {
                return invalidBitmapKeys.Contains(key);
            }
        }
    }
}
