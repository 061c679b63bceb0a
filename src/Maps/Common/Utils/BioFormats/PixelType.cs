/*
 * Pixel sample types: signed and unsigned 8-, 16- and 32-bit integers, float and double, with
 * Unknown as -1.
 */
namespace Maps.Common.Utils.BioFormats
{
    public enum PixelType
    {
        Unknown = -1,
        INT8 = 0,
        UINT8 = 1,
        INT16 = 2,
        UINT16 = 3,
        INT32 = 4,
        UINT32 = 5,
        FLOAT = 6,
        DOUBLE = 7
    }
}
