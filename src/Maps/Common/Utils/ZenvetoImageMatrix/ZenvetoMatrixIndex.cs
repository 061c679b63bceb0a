using System.Linq;

namespace Maps.Common.Utils.ZenvetoImageMatrix
{
    /// <summary>
    /// Represents an index in an image matrix coming from a ZENVETO ImageRepository.
    /// </summary>
    public struct ZenvetoMatrixIndex
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ZenvetoMatrixIndex"/> structure.
        /// </summary>
        /// <param name="row">The row index.</param>
        /// <param name="column">The column index.</param>
        /// <param name="plane">The plane index.</param>
        /// <param name="channel">The channel index.</param>
        /// <param name="timeFrame">The time frame index.</param>
        public ZenvetoMatrixIndex(int row, int column, int plane, int channel, int timeFrame)
            : this()
        {
            Row = row;
            Column = column;
            Plane = plane;
            Channel = channel;
            TimeFrame = timeFrame;
        }

        /// <summary>
        /// Gets the row index.
        /// </summary>
        /// <value>The row index.</value>
        public int Row { get; private set; }

        /// <summary>
        /// Gets the column index.
        /// </summary>
        /// <value>The column index.</value>
        public int Column { get; private set; }

        /// <summary>
        /// Gets the plane index.
        /// </summary>
        /// <value>The plane index.</value>
        public int Plane { get; private set; }
        
        /// <summary>
        /// Gets the channel index.
        /// </summary>
        /// <value>The channel index.</value>
        public int Channel { get; private set; }

        /// <summary>
        /// Gets the time frame index.
        /// </summary>
        /// <value>The time frame index.</value>
        public int TimeFrame { get; private set; }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            // A boxed value of another type, or null, is never equal.
            return (obj is ZenvetoMatrixIndex && this == (ZenvetoMatrixIndex)obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // XOR gives the same hash for indexes that swap values between fields, for example row
            // 1 column 2 and row 2 column 1, so such pairs collide but still compare unequal.
            return Row.GetHashCode() ^ Column.GetHashCode() ^ Plane.GetHashCode() ^ Channel.GetHashCode() ^ TimeFrame.GetHashCode();
        }

        /// <summary>
        /// Implements the equality operator.
        /// </summary>
        /// <param name="a">The left side of the equality operator.</param>
        /// <param name="b">The right side of the equality operator.</param>
        /// <returns>True if the equality check returns true, otherwise false.</returns>
        public static bool operator ==(ZenvetoMatrixIndex a, ZenvetoMatrixIndex b)
        {
            // All five fields must match, channel included, so images that differ only in channel
            // are kept apart by AddImage.
            return (a.Row == b.Row && a.Column == b.Column && a.Plane == b.Plane && a.Channel == b.Channel && a.TimeFrame == b.TimeFrame);
        }

        /// <summary>
        /// Implemenets the non-equality operator.
        /// </summary>
        /// <param name="a">The left side of the equality operator.</param>
        /// <param name="b">The right side of the equality operator.</param>
        /// <returns>True if the non-equality check returns true, otherwise false.</returns>
        public static bool operator !=(ZenvetoMatrixIndex a, ZenvetoMatrixIndex b)
        {
            return !(a == b);
        }
    }
}
