/*
 * Extends IMetadataProvider with one operation: copying metadata from a source image file to a
 * target file, given the target's size, physical pixel size, stage position and extra text.
 */
using System.Windows;

namespace Maps.Common.Services.Metadata.Interfaces
{
    public interface IImageMetadataHandler : IMetadataProvider
    {
        bool CopyImageMetadataWithParameters(string sourceImageFilePath, string targetImageFilePath, System.Drawing.Size targetImageSize,
            Point targetPhysicalPixelSize, Point stagePositionInMeters, string additionalMapsMetadata);
    }
}
