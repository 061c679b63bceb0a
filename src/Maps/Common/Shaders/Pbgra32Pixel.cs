/*
 * Four-byte pixel with fields in blue, green, red, alpha order, matching Pbgra32.
 */
namespace Maps.Common.Shaders
{
    internal struct Pbgra32Pixel
    {
        public byte Blue;
        public byte Green;
        public byte Red;
        public byte Alpha;
    }
}
