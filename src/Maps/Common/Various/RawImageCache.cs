/*
 * Sizes RawImage entries for a memory-limited cache, with a default budget of 100 MiB (104,857,600
 * bytes).
 */
namespace Maps.Common.Various
{
    using Rendario.Common.Cache;
    using Rendario.Imaging;

    public class RawImageCache : MemoryLimitedCache<RawImage>
    {
        public const long DefaultMaximumCacheSize = 100 * 1024 * 1024; // Default is 100MB

        private const long ImageMemoryOverhead = 1024;

        public RawImageCache()
            : this(DefaultMaximumCacheSize) 
        { }

        public RawImageCache(long maximumCacheSize) 
            : base(maximumCacheSize)
        { }

        protected override long SizeOf(RawImage item)
        {
            if (item == null)
            {
                return ImageMemoryOverhead;
            }
            long height = item.Descriptor.Height;
            long stride = item.Descriptor.StrideY;
            // The size is rows times row stride plus a fixed overhead of 1024, computed in long so
            // the product cannot overflow int. For example, 1000 rows of stride 4000 give
            // 4,001,024, and a null item counts as 1024.
            return  height * stride + ImageMemoryOverhead;
        }
    }
}
