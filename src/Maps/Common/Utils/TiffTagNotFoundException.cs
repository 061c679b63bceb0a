using System;

namespace Maps.Common.Utils
{
    /// <summary>
    /// Thrown by GetRendarioTiffTagXml when the metadata tag is missing or has no value.
    /// </summary>
    public class TiffTagNotFoundException : Exception
    {
        public TiffTagNotFoundException()
        {
        }
    }
}
