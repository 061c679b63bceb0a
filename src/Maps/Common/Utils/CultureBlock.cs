using System;
using System.Globalization;
using System.Threading;

namespace Maps.Common.Utils
{
    /// <summary>
    /// Utility class used for temporarily decorating a block of code in a specific culture, 
    /// e.g. Using (CultureBlock.UseInvariantCulture()) {...}
    /// </summary>
    public sealed class CultureBlock : IDisposable
    {
        private CultureInfo currentCulture = null;

        private CultureBlock(CultureInfo currentCulture)
        {
            this.currentCulture = currentCulture;
        }

        /// <summary>
        /// Dispose restores the culture captured here on whichever thread calls it, so dispose on
        /// the thread that created the block.
        /// </summary>
        public static CultureBlock UseInvariantCulture()
        {
            CultureInfo originalCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            return new CultureBlock(originalCulture);
        }

        public void Dispose()
        {
            Thread.CurrentThread.CurrentCulture = currentCulture;
        }
    }
}
