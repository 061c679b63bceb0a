// Stand-in for the maker's Rendario.Applications.SAL assembly (the stage abstraction layer): a
// stage position whose axes may be unset, scan resolutions and limits.
using Rendario.Common.Quantities;

namespace Rendario.Applications.SAL
{
    public class Position
    {
        public Length X { get; set; }
        public Length Y { get; set; }
        public Length Z { get; set; }
        public Angle R { get; set; }
        public Angle AT { get; set; }
        public Angle BT { get; set; }

        public bool HasX => X != null;
        public bool HasY => Y != null;
        public bool HasZ => Z != null;
        public bool HasR => R != null;
        public bool HasAT => AT != null;
        public bool HasBT => BT != null;
    }

    public class ScanResolution
    {
        public ScanResolution(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }
    }

    public class Limits<T>
    {
        public T Min { get; set; }

        public T Max { get; set; }
    }
}
