/*
 * Declares the contracts for image analyzers that work on an IHistogram, plus an enum of reasons a
 * histogram changes. Each of the three interfaces extends IImageAnalyzer and IDisposable, and
 * pairs an Initialize method taking an IHistogram with a Histogram property. The large-image and
 * pyramid analyzers are also background processes and are initialized with their image source. The
 * tile-set analyzer is instead fed per-tile notifications, bracketed by BatchBegin and BatchEnd.
 */
using System;
using System.Drawing;
using Maps.Common.Various;
using Maps.Plugins.Interfaces;

namespace Maps.Common.ImageAnalysis
{
    public enum HistogramChangeReason
    {
        Unknown,
        Reset,
        Acquisition
    }

    /// <summary>
    /// Analyze for 'brightest pixel'
    /// </summary>
    public interface ILargeImageLayerAnalyzer : IImageAnalyzer, IDisposable, IBackgroundProcess
    {
        void Initialize(LargeImage.ILargeImage image, IHistogram histogram);
        IHistogram Histogram { get; }
    }

    public interface ITileSetImageAnalyzer : IImageAnalyzer, IDisposable
    {
        void Initialize(IHistogram histogram);
        void BatchBegin();
        void BatchEnd();
        void Reset();
        void Resize(int newColumns, int newRows);
        void TileImageAdded(int column, int row, string imagePath, Rectangle subRect);
        void TileImageRemoved(int column, int row, string imagePath, Rectangle subRect);
        /// <summary>
        /// Passes both the old and the new path and sub-rectangle, so an implementation can handle
        /// the old content and the new content in one call.
        /// </summary>
        void TileImageChanged(int column, int row, string oldImagePath, string newImagePath, Rectangle oldSubRect, Rectangle newSubRect);
        void TileImageRenamed(int column, int row, string oldImagePath, string newImagePath);
        /// <summary>
        /// Carries only grid positions and no image path.
        /// </summary>
        void TileImageMoved(int oldColumn, int oldRow, int newColumn, int newRow);
        IHistogram Histogram { get; }
    }

    public interface IImagePyramidAnalyzer : IImageAnalyzer, IDisposable, IBackgroundProcess
    {
        void Initialize(Pyramid.ImagePyramid pyramid, IHistogram histogram);
        IHistogram Histogram { get;}
    }
}
