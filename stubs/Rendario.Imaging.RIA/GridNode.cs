// Stand-in for the maker's Rendario.Imaging.RIA assembly: one node of a detected grid.
using System.Drawing;

namespace Rendario.Imaging.RIA
{
    public enum GridNodeType
    {
        Unknown,
        Square,
        Circle,
        Hexagon
    }

    public class GridNode
    {
        public double Rotation { get; set; }

        public PointF Size { get; set; }

        public PointF Center { get; set; }

        public GridNodeType NodeType { get; set; }
    }
}
