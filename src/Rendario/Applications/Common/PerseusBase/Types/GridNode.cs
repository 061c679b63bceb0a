/*
 * Immutable copy of a grid node from the imaging layer, keeping its rotation, size and center, and
 * mapping its node type by name.
 */
using System;
using System.Drawing;
using Rendario.Imaging.RIA;

namespace Rendario.Applications.Common.PerseusBase.Types
{
    public class GridNode
    {
        public GridNode(Rendario.Imaging.RIA.GridNode gridNode)
        {
            Rotation = gridNode.Rotation;
            Size = gridNode.Size;
            Center = gridNode.Center;
            // The enum member is matched by name, and Enum.Parse throws if GridNodeTypeEnum has no
            // member with that name.
            NodeType = (GridNodeTypeEnum)Enum.Parse(typeof(GridNodeTypeEnum), gridNode.NodeType.ToString());
        }

        public double Rotation { get; }

        public PointF Size { get; }

        public PointF Center { get; }

        public GridNodeTypeEnum NodeType { get; }
    }
}
