using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Base.Types
{
    /// <summary>
    /// A field of view: its centre (X, Y), size, angle and rotation. Y grows upward, so Top lies
    /// above the centre.
    /// </summary>
    [DataContract]
    public struct FovRectangle
    {
        public FovRectangle(Length x, Length y, Length width, Length height)
            : this(x, y, width, height, Angle.Empty, Angle.Empty)
        {
        }

        public FovRectangle(Length x, Length y, Length width, Length height, Angle angle, Angle rotation)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            Angle = angle;
            Rotation = rotation;
        }

        [DataMember]
        public Length X { get; private set; }

        [DataMember]
        public Length Y { get; private set; }

        [DataMember]
        public Length Width { get; private set; }

        [DataMember]
        public Length Height { get; private set; }

        [DataMember]
        public Angle Angle { get; private set; }

        [DataMember]
        public Angle Rotation { get; private set; }

        public Length Left => X - Width / 2;

        public Length Top => Y + Height / 2;
    }
}
