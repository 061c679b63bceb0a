using System.Linq;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Common.Utils.ZenvetoImageMatrix
{
    /// <summary>
    /// Represents the position of an image in an image matrix coming from a ZENVETO ImageRepository.
    /// </summary>
    public class ZenvetoPosition
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ZenvetoPosition"/> class.
        /// </summary>
        /// <param name="stagePosition">The stage position of the image.</param>
        /// <param name="focus">The focus position of the image.</param>
        public ZenvetoPosition(Position stagePosition, Length? focus)
        {
            // Focus may be null when no focus value is known.
            StagePosition = stagePosition;
            Focus = focus;
        }

        /// <summary>
        /// Gets the stage position.
        /// </summary>
        /// <value>The stage position.</value>
        public Position StagePosition { get; }

        /// <summary>
        /// Gets the focus position.
        /// </summary>
        /// <value>The focus position.</value>
        public Length? Focus { get; }
    }
}
