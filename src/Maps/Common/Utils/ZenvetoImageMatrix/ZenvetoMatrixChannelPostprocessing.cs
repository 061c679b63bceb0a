using System;
using System.Windows.Media;

namespace Maps.Common.Utils.ZenvetoImageMatrix
{
    /// <summary>
    /// Represents channel postprocessing metadata.
    /// </summary>
    public class ZenvetoMatrixChannelPostprocessing
    {
        /// <summary>
        /// Initializes the <see cref="ZenvetoMatrixChannelPostprocessing" /> class.
        /// </summary>
        /// <param name="matrixChannelGuid">The matrix channel guid.</param>
        public ZenvetoMatrixChannelPostprocessing(Guid matrixChannelGuid)
        {
            // Every setting starts as null, and null means that no override is applied.
            MatrixChannelGuid = matrixChannelGuid;
            this.Opacity = null;
            this.HistogramMin = null;
            this.HistogramMax = null;
            this.Gamma = null;
            this.ColorOverride = null;
            this.AdditiveOverride = null;
        }

        /// <summary>
        /// Gets the matrix channel guid.
        /// </summary>
        /// <value>The matrix channel guid.</value>
        public Guid MatrixChannelGuid { get; }

        /// <summary>
        /// Gets or sets the opacity level between 0 and 100.
        /// </summary>
        /// <value>The opacity.</value>
        public double? Opacity { get; set; }

        /// <summary>
        /// Gets or sets the histogram minimum between 0 and 100.
        /// </summary>
        /// <value>The histogram minimum.</value>
        public double? HistogramMin { get; set; }

        /// <summary>
        /// Gets or sets the histogram maximum between 0 and 100.
        /// </summary>
        /// <value>The histogram maximum.</value>
        public double? HistogramMax { get; set; }

        /// <summary>
        /// Gets or sets the gamma value.
        /// </summary>
        /// <value>The gamma value.</value>
        public double? Gamma { get; set; }

        /// <summary>
        /// Gets or sets the color of the override.
        /// </summary>
        /// <value>The color of the override.</value>
        public Color? ColorOverride { get; set; }

        /// <summary>
        /// Gets or sets the additive override - null value disables the override.
        /// </summary>
        /// <value>The additive override.</value>
        public bool? AdditiveOverride { get; set; }
    }
}
