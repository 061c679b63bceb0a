using Rendario.Applications.Perseus.Base.Types;
using Rendario.Types;

using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System;
using System.Text.RegularExpressions;
using Length = Rendario.Applications.Perseus.Base.Types.Length;

namespace Maps.Common.Utils.BioFormats
{
    /// <summary>
    /// Provides basic acces to image properties.
    /// </summary>
    public class ReaderImageInformation
    {
        #region fields

        /// <summary>
        /// Defines the space between plane tag in micrometers.
        /// </summary>
        private const string SpaceBetweenSlicesTag = "0018,0088";

        /// <summary>
        /// List of length units corresponding to XYZ dimension order.
        /// </summary>
        private string[] lenghtUnitXYZ;

        /// <summary>
        /// List of length unit availability corresponding to XYZ dimension order.
        /// </summary>
        private bool[] lenghtUnitIsAvailableXYZ;

        /// <summary>
        /// List of plane unit corresponding to XYZ dimension order.
        /// </summary>
        private string[] planeUnitXYZ;

        /// <summary>
        /// List of plane unit availability corresponding to XYZ dimension order.
        /// </summary>
        private bool[] planeUnitIsAvailableXYZ;

        /// <summary>
        /// Image transformation matrix.
        /// </summary>
        private Matrix transform;
        #endregion

        #region public properties

        /// <summary>
        /// Gets or sets the name of the file associated with this data.
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// Provides access to the metadata dictionary of the image.
        /// </summary>
        public IDictionary<string, BioFormatMetadata> MetaDataDictionary { get; private set; }

        /// <summary>
        /// Provides access to the image plane metadata dictionary of the image.
        /// </summary>
        public IDictionary<string, BioFormatMetadata> ImagePlaneMetaDataDictionary { get; private set; }

        /// <summary>
        /// Provides the file extension for this data in lower case.
        /// </summary>
        public string FileExtension
        {
            get
            {
                // GetExtension includes the leading dot, such as ".lif". A null FileName makes
                // GetExtension return null, which then throws on ToLowerInvariant.
                return Path.GetExtension(FileName).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Provides the name of the image.
        /// </summary>
        public string ImageName { get; set; }

        /// <summary>
        /// Provides the pixel type of the image.
        /// </summary>
        public PixelType PixelType { get; private set; }

        /// <summary>
        /// Gets the size in bytes of the PixelType.
        /// </summary>
        public int PixelTypeSize
        {
            get
            {
                // Throws KeyNotFoundException for a PixelType that is not listed in
                // PixelTypeSizes.
                return PixelTypeSizes[PixelType];
            }
        }

        /// <summary>
        /// Provides the information if the image is interleaved.
        /// </summary>
        public bool IsInterleaved { get; private set; }

        /// <summary>
        /// Gets or sets the value if the image is littleEndian.
        /// </summary>
        public bool IsLittleEndian { get; private set; }

        /// <summary>
        /// Gets or sets the values of the samples per pixel.
        /// </summary>
        public int SamplesPerPixel { get; private set; }

        /// <summary>
        /// Provides the count of available channel. (derived from DimensionOrder)
        /// </summary>
        /// <remarks>
        /// bioformats keeps all planes of a multi level channel (rgb channel) as single channel,
        /// therefore a rgb channel is handled as 3 intensity channels
        /// </remarks>
        public int Channels { get; private set; }

        /// <summary>
        /// Provides the count of available channel if channels are defined in AuxiliaryMetaData.
        /// </summary>
        /// <remarks>
        /// Needed for IvF2 files, which have channel count of both 10.
        /// </remarks>
        public double ChannelsReal { get; private set; }

        /// <summary>
        /// Provides the names of the channels.
        /// </summary>
        public string[] ChannelNames { get; private set; }

        /// <summary>
        /// Provides the colors of the channels.
        /// </summary>
        public Color[] ChannelColors { get; private set; }

        /// <summary>
        /// Provides the count of time steps. (derived from DimensionOrder)
        /// </summary>
        public long Time { get; private set; }

        /// <summary>
        /// Provides the count of time. (derived from AuxiliaryMetaData)
        /// </summary>
        public double TimeReal { get; private set; }

        /// <summary>
        /// Provide the dimension of the image as: [0]->x, [1]->y, [2]->z
        /// </summary>
        public long[] DimensionXYZ { get; private set; }

        ///<summary>
        ///Checks if the physical dimensions (in um) are available in each direction.
        ///</summary>
        public bool[] DimXYZRealIsAvailable { get; private set; }

        ///<summary>
        ///Gets the physical dimensions of the image as: [0]->x, [1]->y, [2]->z, if availble.
        ///</summary>
        public double[] DimXYZReal { get; private set; }

        /// <summary>
        /// Gets the number of color channels.
        /// </summary>
        /// <remarks>
        /// In RGB mode this value is 3.
        /// </remarks>
        public int ColorChannels { get; private set; }

        /// <summary>
        /// Provides the position of the first image plane.
        /// </summary>
        public double[] ImagePlanePositionXYZ { get; private set; }

        /// <summary>
        /// Indicates whether the length unit is available.
        /// </summary>
        public bool LenghUnitIsAvailable { get; private set; }

        /// <summary>
        /// Provides the length unit.
        /// </summary>
        public string LenghUnit { get; private set; }

        /// <summary>
        /// Indicates whether the plane unit is available.
        /// </summary>
        public bool PlaneUnitIsAvailable { get; private set; }

        /// <summary>
        /// Provides the plane unit.
        /// </summary>
        public string PlaneUnit { get; private set; }

        /// <summary>
        /// Provides the ImagePlaneCount.
        /// </summary>
        public int ImagePlaneCount { get; private set; }

        /// <summary>
        /// Provides the Plane spacing, measured in Z, as Length.
        /// </summary>
        public Length? ZPlaneSpacing { get; private set; }

        /// <summary>
        /// Provides the ImagePlanePositions as Position.
        /// </summary>
        public Position[,,] ImagePlanePositions { get; private set; }

        /// <summary>
        /// Gets the rotation in degrees.
        /// </summary>
        public double Rotation { get; private set; }

        /// <summary>
        /// Image transformation matrix provided by imaging system.
        /// </summary>
        public Matrix Transform
        {
            get { return transform; }
        }

        /// <summary>
        /// Provides the PixelFormat of the image.
        /// </summary>
        public System.Windows.Media.PixelFormat PixelFormat
        {
            get
            {
                switch (PixelType)
                {
                    // Unknown is treated like an 8-bit type.
                    case PixelType.Unknown:
                    case PixelType.INT8:
                    case PixelType.UINT8:
                        // Only 1, 3 or 4 colour channels map to a WPF format. Any other count
                        // throws.
                        if (ColorChannels == 1)
                            return System.Windows.Media.PixelFormats.Gray8;
                        else if (ColorChannels == 3)
                            return System.Windows.Media.PixelFormats.Bgr24;
                        else if (ColorChannels == 4)
                            return System.Windows.Media.PixelFormats.Bgra32;
                        else
                            throw new NotSupportedException(string.Format("PixelType {0} with {1} color channels not supported.", PixelType, ColorChannels));
                    case PixelType.UINT16:
                    case PixelType.INT16:
                        if (ColorChannels == 1)
                            return PixelFormats.Gray16;
                        else if (ColorChannels == 3)
                            return PixelFormats.Rgb48;
                        else if (ColorChannels == 4)
                            return PixelFormats.Rgba64;
                        else
                            throw new NotSupportedException(string.Format("PixelType {0} with {1} color channels not supported.", PixelType, ColorChannels));
                    default:
                        throw new NotSupportedException(string.Format("PixelType {0} with {1} color channels not supported.", PixelType, ColorChannels));
                }
            }

        }

        /// <summary>
        /// Gets or sets the optimal tile width.
        /// </summary>
        public int? OptimalTileWidth { get; set; }

        /// <summary>
        /// Gets or sets the optimal tile height.
        /// </summary>
        public int? OptimalTileHeight { get; set; }

        public ReaderImageInformation(string filename, IDictionary<string, BioFormatMetadata> metaDataDico, IDictionary<string, BioFormatMetadata> imagePlaneMetaDataDictionary)
        {
            FileName = filename;
            ImageName = string.Empty;

            // The arrays must exist before Init, which writes into them by index. Index 0 is X, 1
            // is Y and 2 is Z.
            DimensionXYZ = new long[3];
            DimXYZRealIsAvailable = new bool[3];
            DimXYZReal = new double[3];
            ImagePlanePositionXYZ = new double[3];
            lenghtUnitIsAvailableXYZ = new bool[3];
            lenghtUnitXYZ = new string[3];
            planeUnitIsAvailableXYZ = new bool[3];
            planeUnitXYZ = new string[3];

            MetaDataDictionary = metaDataDico;
            ImagePlaneMetaDataDictionary = imagePlaneMetaDataDictionary;
            Init();
        }

        /// <summary>
        /// Initializes the informations of the ImageReader.
        /// </summary>
        private void Init()
        {
            // get image name (works for .tif)
            var imageNameMetadataItems = MetaDataDictionary.Where(item => Regex.IsMatch(item.Key, @"image\s+name", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
            if (imageNameMetadataItems.Count() > 0)
            {
                // Only the first matching key is used, and only the first value of that entry.
                var item = imageNameMetadataItems.First().Value;
                ImageName = item[0];
            }

            // Indexing directly means a missing Interleaved, LittleEndian, PixelType, SizeC or
            // similar key throws KeyNotFoundException. These keys are required.
            IsInterleaved = MetaDataDictionary["Interleaved"][0] == "1" ? true : false;
            IsLittleEndian = MetaDataDictionary["LittleEndian"][0] == "1" ? true : false;

            int intValue;
            long longValue;
            double doubleValue;
            if (MetaDataDictionary.ContainsKey("SamplesPerPixel"))
                SamplesPerPixel = MetaDataDictionary["SamplesPerPixel"].TryParseInt(out intValue) ? intValue : 1;
            else
                SamplesPerPixel = 1;
            // An unparsable value is cast from -1. The result is whatever PixelType holds for that
            // number.
            PixelType = (PixelType)(MetaDataDictionary["PixelType"].TryParseLong(out longValue) ? longValue : -1);
            Channels = MetaDataDictionary["SizeC"].TryParseInt(out intValue) ? intValue : 1;
            ChannelsReal = MetaDataDictionary["PixelsPhysicalSizeC"].TryParseDouble(out doubleValue) ? doubleValue : 0.0;
            // The channel names and colours are checked against Channels, so SizeC must be read
            // before these calls.
            CheckForZeissChannelNames();
            CheckForZeissChannelColors();
            Time = MetaDataDictionary["SizeT"].TryParseLong(out longValue) ? longValue : 1;
            TimeReal = MetaDataDictionary["PixelsPhysicalSizeT"].TryParseDouble(out doubleValue) ? doubleValue : 0.0;
            // SizeZ is read before the physical Z size because the product needs it. The same
            // order applies to Y and X.
            DimensionXYZ[2] = MetaDataDictionary["SizeZ"].TryParseLong(out longValue) ? longValue : 1;
            // The physical size is the per-pixel size multiplied by the pixel count. For example,
            // 0.5 across 1024 pixels gives 512. A value that fails to parse gives 0 but still
            // marks the axis as available.
            if (string.Compare(MetaDataDictionary["PixelsPhysicalSizeZ"][0], "NotAvailable", StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                DimXYZRealIsAvailable[2] = true;
                DimXYZReal[2] = MetaDataDictionary["PixelsPhysicalSizeZ"].TryParseDouble(out doubleValue) ? doubleValue : 0.0;
                DimXYZReal[2] = DimXYZReal[2] * DimensionXYZ[2];
            }
            DimensionXYZ[1] = MetaDataDictionary["SizeY"].TryParseLong(out longValue) ? longValue : 1;
            if (string.Compare(MetaDataDictionary["PixelsPhysicalSizeY"][0], "NotAvailable", StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                DimXYZRealIsAvailable[1] = true;
                DimXYZReal[1] = MetaDataDictionary["PixelsPhysicalSizeY"].TryParseDouble(out doubleValue) ? doubleValue : 0.0;
                DimXYZReal[1] = DimXYZReal[1] * DimensionXYZ[1];
            }
            DimensionXYZ[0] = MetaDataDictionary["SizeX"].TryParseLong(out longValue) ? longValue : 1;
            if (string.Compare(MetaDataDictionary["PixelsPhysicalSizeX"][0], "NotAvailable", StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                DimXYZRealIsAvailable[0] = true;
                DimXYZReal[0] = MetaDataDictionary["PixelsPhysicalSizeX"].TryParseDouble(out doubleValue) ? doubleValue : 0.0;
                DimXYZReal[0] = DimXYZReal[0] * DimensionXYZ[0];
            }
            ColorChannels = MetaDataDictionary["RGBChannelCount"].TryParseInt(out intValue) ? intValue : 1;

            // Must run before InitPlaneUnit, which resolves "reference frame" through the length
            // units set here.
            InitLengthUnit();

            ImagePlaneCount = ImagePlaneMetaDataDictionary["ImagePlaneCount"].TryParseInt(out intValue) ? intValue : 1;
            // The array is dimensioned by SizeZ, SizeC and SizeT. The plane indices read later
            // must lie inside these bounds, or an IndexOutOfRangeException is thrown.
            ImagePlanePositions = new Position[DimensionXYZ[2], Channels, Time];
            // With a count of zero, the plane positions, plane units and per-plane lookup are all
            // skipped.
            if (ImagePlaneCount > 0)
            {
                ImagePlanePositionXYZ[0] = ImagePlaneMetaDataDictionary["ImagePlanePositionX[0]"].TryParseDouble(out doubleValue) ? doubleValue : 0.0;
                ImagePlanePositionXYZ[1] = ImagePlaneMetaDataDictionary["ImagePlanePositionY[0]"].TryParseDouble(out doubleValue) ? doubleValue : 0.0;
                ImagePlanePositionXYZ[2] = ImagePlaneMetaDataDictionary["ImagePlanePositionZ[0]"].TryParseDouble(out doubleValue) ? doubleValue : 0.0;

                InitPlaneUnit(ImagePlaneMetaDataDictionary);

                LookForPlanes();
            }

            // The vendor handlers run after the generic reading so that their values overwrite it.
            // The extension is lower-cased, so matching ignores case.
            switch (FileExtension)
            {
                case ".lif":
                    LookForAlrinorStagePosition();
                    break;
                case ".xlef":
                    LookForAlrinorStagePosition();
                    LookForAlrinorZStacks();
                    LookForAlrinorOrientationInfo();
                    LookForAlrinorChannelColors();
                    break;
                case ".lsm":
                    LookForZeissStagePosition();
                    break;
            }
        }

        private void LookForPlanes()
        {
            // Keys are matched by prefix because the tag may carry a suffix. The value is taken as
            // micrometres. A missing entry leaves ZPlaneSpacing unchanged.
            var spaceBetweenSlicesEntry = MetaDataDictionary.FirstOrDefault(entry => entry.Key.StartsWith(SpaceBetweenSlicesTag)).Value;
            if (spaceBetweenSlicesEntry != null)
            {
                double planeSpacing;
                if (spaceBetweenSlicesEntry.TryParseDouble(out planeSpacing))
                {
                    ZPlaneSpacing = new Length(planeSpacing, Length.LengthUnit.Micrometer);
                }
                else
                {
                    ZPlaneSpacing = null;
                }
            }
            for (int i = 0; i < ImagePlaneCount; i++)
            {
                Length? posX = null;
                Length? posY = null;
                Length? posZ = null;

                double xPlanePos = 0;
                BioFormatMetadata metadataPosX;
                // Each axis is kept only if the value parses and that axis's plane unit is a known
                // Length unit. Otherwise it stays null.
                if (ImagePlaneMetaDataDictionary.TryGetValue("ImagePlanePositionX[" + i + "]", out metadataPosX) && metadataPosX.TryParseDouble(out xPlanePos)
                    && Length.TryParseUnit(planeUnitXYZ[0], out Length.LengthUnit xUnit))
                {
                    posX = new Length(xPlanePos, xUnit);
                }

                double yPlanePos = 0;
                BioFormatMetadata metadataPosY;
                if (ImagePlaneMetaDataDictionary.TryGetValue("ImagePlanePositionY[" + i + "]", out metadataPosY) && metadataPosY.TryParseDouble(out yPlanePos)
                    && Length.TryParseUnit(planeUnitXYZ[1], out Length.LengthUnit yUnit))
                {
                    posY = new Length(yPlanePos, yUnit);
                }

                double zPlanePos = 0;
                BioFormatMetadata metadataPosZ;
                if (ImagePlaneMetaDataDictionary.TryGetValue("ImagePlanePositionZ[" + i + "]", out metadataPosZ) && metadataPosZ.TryParseDouble(out zPlanePos)
                    && Length.TryParseUnit(planeUnitXYZ[2], out Length.LengthUnit zUnit))
                {
                    posZ = new Length(zPlanePos, zUnit);
                }

                var indexZ = ReadPlaneIndex(zIndexBase, i);
                var indexC = ReadPlaneIndex(cIndexBase, i);
                var indexT = ReadPlaneIndex(tIndexBase, i);
                // A slot is written only when at least one axis was read. Otherwise it keeps its
                // default value.
                if (posX != null || posY != null || posZ != null)
                {
                    ImagePlanePositions[indexZ, indexC, indexT] = new Position(posX, posY, posZ);
                }
            }
        }

        const string zIndexBase = "Z";
        const string cIndexBase = "C";
        const string tIndexBase = "T";

        private int ReadPlaneIndex(string zctIndex, int imagePlaneIndex)
        {
            BioFormatMetadata planeMetadataItem;
            int index;
            // The keys have the form ImagePlaneTheZ[i], ImagePlaneTheC[i] and ImagePlaneTheT[i].
            if (ImagePlaneMetaDataDictionary.TryGetValue($"ImagePlaneThe{zctIndex}[{imagePlaneIndex}]", out planeMetadataItem)
                && planeMetadataItem.TryParseInt(out index))
                return index;

            throw new NotSupportedException("Metadata does not contain required " + zctIndex + " image plane index.");
        }

        private void CheckForZeissChannelNames()
        {
            // As with the colours, the suffix is a single digit and the keys are sorted, so
            // channel i takes the i-th numbered entry. A count that differs from Channels leaves
            // ChannelNames null.
            var channelNameEntries = MetaDataDictionary
                .Where(item => Regex.IsMatch(item.Key, @"ChannelName #\d$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                .OrderBy(x => x.Key).ToList();
            // A count mismatch means the names cannot be matched one-to-one to channels, so none
            // are assigned.
            if (channelNameEntries.Count == Channels)
            {
                ChannelNames = new string[Channels];
                for (int i = 0; i < Channels; i++)
                {
                    ChannelNames[i] = channelNameEntries[i].Value.ToString();
                }
            }
        }

        private void CheckForZeissChannelColors()
        {
            // The pattern allows only a single digit after '#', so at most ten entries (#0 to #9)
            // can match. Within that range, sorting by key keeps the channel order.
            var channelColorEntries = MetaDataDictionary
                .Where(item => Regex.IsMatch(item.Key, @"DataChannel Color #\d$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                .OrderBy(x => x.Key).ToList();
            // Colours are only assigned when exactly one entry exists per channel. Otherwise
            // ChannelColors keeps its previous value, which is null unless a Alrinor lookup fills it
            // later.
            if (channelColorEntries.Count == Channels)
            {
                ChannelColors = new Color[Channels];
                for (int i = 0; i < Channels; i++)
                {
                    int codedColor;
                    // If parsing fails, codedColor stays 0 and the channel becomes black rather
                    // than being skipped.
                    channelColorEntries[i].Value.TryParseInt(out codedColor);
                    var col = (Color)ColorConverter.ConvertFromString("#" + codedColor.ToString("X6"));
                    // The coded integer is printed as six hex digits and parsed as #RRGGBB, then
                    // red and blue are swapped, so the low byte ends up as red. For example, 255
                    // becomes "#0000FF", which parses as blue and is returned as pure red (R=255,
                    // B=0).
                    var b = col.B; col.B = col.R; col.R = b;
                    ChannelColors[i] = col;
                }
            }
        }

        /// <summary>
        /// Looks for Alrinor orientation info.
        /// </summary>
        /// <remarks>
        /// Related to transformation matrix calculated by <see cref="WdpImageWriterBase.GetImageToWorldTransform(ISimpleImageInformation)"/>.
        /// </remarks>
        private void LookForAlrinorOrientationInfo()
        {
            // FirstOrDefault on the dictionary returns a default KeyValuePair when nothing
            // matches, so callers test Value rather than the pair itself.
            var flipX = MetaDataDictionary.Where(item => Regex.IsMatch(item.Key, @"\|FlipX", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).FirstOrDefault();
            var flipY = MetaDataDictionary.Where(item => Regex.IsMatch(item.Key, @"\|FlipY", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).FirstOrDefault();
            var swapXy = MetaDataDictionary.Where(item => Regex.IsMatch(item.Key, @"\|SwapXY", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).FirstOrDefault();
            int orientationValue;
            // Each flag counts only when its value parses as an integer greater than zero. A
            // missing key yields a default pair whose Value is null, which the null check handles.
            if (swapXy.Value != null && swapXy.Value.TryParseInt(out orientationValue) && orientationValue > 0)
            {
                // Rotating by -90 degrees maps (x, y) to (y, -x), and the following Y mirror turns
                // that into (y, x). Together the two calls swap the axes. The swap is applied
                // before the flips, so the flips act on the already swapped axes.
                transform.Rotate(-90);
                transform.Scale(1, -1);
            }
            if (flipX.Value != null && flipX.Value.TryParseInt(out orientationValue) && orientationValue > 0)
                transform.Scale(1, -1);
            if (flipY.Value != null && flipY.Value.TryParseInt(out orientationValue) && orientationValue > 0)
                transform.Scale(-1, 1);
        }

        /// <summary>
        /// Looks for Alrinor stage position,
        /// </summary>
        private void LookForAlrinorStagePosition()
        {
            // get rotation angle, if available
            var rotate = MetaDataDictionary.Where(item => Regex.IsMatch(item.Key, @"\|RotatorAngle", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).FirstOrDefault();
            double rotation;
            if (rotate.Value != null && rotate.Value.TryParseDouble(out rotation))
            {
                Rotation = rotation;
            }

            var stagePositions = MetaDataDictionary
                .Where(item => Regex.IsMatch(item.Key, @"\|Tile( #\d+)?\|Pos[XYZ]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                .OrderBy(x => x.Key).ToList();
            // Fewer than two tile positions cannot give both X and Y, so the StagePos keys are
            // tried instead.
            if (stagePositions.Count < 2)
            {
                // maybe older file format
                stagePositions = MetaDataDictionary
                    .Where(item => Regex.IsMatch(item.Key, @"\|StagePos[XY]", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    .OrderBy(x => x.Key).ToList();
            }
            if (stagePositions.Count >= 2)
            {
                planeUnitIsAvailableXYZ = new bool[3];
                // At most three positions are used. Sorting by key puts PosX, PosY and PosZ (or
                // StagePosX and StagePosY) in axis order for a single tile.
                int max = Math.Min(stagePositions.Count, 3);
                for (int i = 0; i < max; i++)
                {
                    double posValue;
                    planeUnitIsAvailableXYZ[i] = stagePositions[i].Value.TryParseDouble(out posValue);
                    if (planeUnitIsAvailableXYZ[i])
                    {
                        // Stage positions are taken as metres, and the plane unit is reported once
                        // the Y value parses.
                        planeUnitXYZ[i] = "m";
                        if (i == 1)
                        {
                            PlaneUnitIsAvailable = true;
                            PlaneUnit = planeUnitXYZ[i];
                        }
                        ImagePlanePositionXYZ[i] = posValue;
                    }
                }
            }

            // Alrinor: Y direction is flipped
            ImagePlanePositionXYZ[1] = -ImagePlanePositionXYZ[1];
        }

        /// <summary>
        /// Looks for Alrinor Z-Stack start and end position.
        /// </summary>
        private void LookForAlrinorZStacks()
        {
            if (ImagePlaneCount > 1 && DimensionXYZ[2] > 1)
            {
                // Keys are sorted and the first match is used, so with several setting definitions
                // the lowest-sorting Begin and End are paired.
                var zStackStart = MetaDataDictionary.Where(item => Regex.IsMatch(item.Key, @"((ATLCameraSettingDefinition( #\d+)?)|(ATLConfocalSettingDefinition( #\d+)?))\|Begin", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).OrderBy(x => x.Key).FirstOrDefault();
                var zStackEnd = MetaDataDictionary.Where(item => Regex.IsMatch(item.Key, @"((ATLCameraSettingDefinition( #\d+)?)|(ATLConfocalSettingDefinition( #\d+)?))\|End", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).OrderBy(x => x.Key).FirstOrDefault();
                if (zStackStart.Value != null && zStackEnd.Value != null)
                {
                    double startValue, endValue;
                    if (zStackStart.Value.TryParseDouble(out startValue) && zStackEnd.Value.TryParseDouble(out endValue))
                    {
                        // The planes are spaced evenly between Begin and End, with the value in
                        // metres. For example, Begin 0, End 0.00002 and 5 planes give 0.000005 m.
                        // The DimensionXYZ[2] > 1 guard keeps the divisor non-zero.
                        double spacing = (endValue - startValue) / (DimensionXYZ[2] - 1);
                        // spacing is measured in meter
                        ZPlaneSpacing = new Length(spacing, Length.LengthUnit.Meter);

                        // z is offset by the spacing once per Z index, so planes of different
                        // channels or time points at the same Z slice share one Z value.
                        double z = startValue;
                        for (int p = 0; p < ImagePlaneCount; p++)
                        {
                            // Throws NotSupportedException if any plane lacks a parsable Z, C or T
                            // index, which aborts construction.
                            var indexZ = ReadPlaneIndex(zIndexBase, p);
                            var indexC = ReadPlaneIndex(cIndexBase, p);
                            var indexT = ReadPlaneIndex(tIndexBase, p);
                            // The slot may never have been filled by LookForPlanes, in which case
                            // it holds the default Position. Only its X and Y are carried over,
                            // and Z is replaced.
                            var position = ImagePlanePositions[indexZ, indexC, indexT];
                            ImagePlanePositions[indexZ, indexC, indexT] = new Position(position.X, position.Y, new Length(z + indexZ * spacing, Length.LengthUnit.Meter));
                        }
                    }
                }
            }
        }

        private void LookForAlrinorChannelColors()
        {
            var laserLut = MetaDataDictionary
                .Where(item => Regex.IsMatch(item.Key, @"\|ChannelDescription( #\d+)?\|LUTName$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                .OrderBy(x => x.Key).ToList();
            // Colours from the LUT names replace any Zeiss colours, but only when the LUT count
            // equals Channels.
            if (laserLut.Count == Channels)
            {
                ChannelColors = new Color[Channels];
                for (int c = 0; c < Channels; c++)
                {
                    string lutName = laserLut[c].Value.ToString();
                    Color color = AlrinorLut2Color(lutName);
                    ChannelColors[c] = color;
                }

            }
        }

        private Color AlrinorLut2Color(string lutName)
        {
            // The matches are substring-based and case-sensitive: any name containing "Glow" gives
            // orange and any name containing "Gray" gives white.
            if (lutName.Contains("Glow"))
                return Colors.Orange;
            if (lutName.Contains("Gray"))
                return Colors.White;
            // An exact "Green", ignoring case, maps to full-intensity green instead of the darker
            // WPF named colour.
            if(string.Compare(lutName, "Green", ignoreCase:true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                return Color.FromRgb(0, 255, 0);
            try
            {
                // Other names are parsed as WPF colour names or hex strings. Anything the
                // converter rejects falls back to white.
                return (Color)ColorConverter.ConvertFromString(lutName);
            }
            catch
            {
                return Colors.White;
            }
        }


        private double GetHeight()
        {
            var unit = UnitDefinition.Find<LinearUnit>(LenghUnit);
            // Without a recognised LenghUnit, DimXYZReal[1] is treated as micrometres and
            // converted to metres. Otherwise the raw value in that unit is returned.
            return unit == null ? Length.FromMicrometers(DimXYZReal[1]).Meters : new Rendario.Types.Length(DimXYZReal[1], unit).RawValue;
        }

        private void LookForAlrinorDimensions()
        {
            var dims = MetaDataDictionary
                .Where(item => Regex.IsMatch(item.Key, @"DimensionDescription\|Origin\s+\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                .OrderBy(x => x.Key).ToList();
            var dimsReal = MetaDataDictionary
                .Where(item => Regex.IsMatch(item.Key, @"DimensionDescription\|Length\s+\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                .OrderBy(x => x.Key).ToList();
            var unit = MetaDataDictionary
                .Where(item => Regex.IsMatch(item.Key, @"DimensionDescription\|Unit\s+\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                .OrderBy(x => x.Key).ToList();
            if (dims.Count == 3 && dimsReal.Count == 3 && unit.Count == 3)
            {
                double unitVal;
                for (int i = 0; i < 3; i++)
                {
                    // The origins, units and lengths are paired by sorted key index. All three
                    // lists must have exactly three entries, or nothing is changed.
                    ImagePlanePositionXYZ[i] = dims[i].Value.TryParseDouble(out unitVal) ? unitVal : 0.0;
                    planeUnitXYZ[i] = unit[i].Value[0];
                    DimXYZRealIsAvailable[i] = dimsReal[i].Value.TryParseDouble(out unitVal);
                    if (DimXYZRealIsAvailable[i])
                    {
                        DimXYZReal[i] = unitVal;
                    }
                }
                // A single plane needs only X and Y to agree before one unit can be reported.
                // Otherwise all three axes must agree.
                if (DimensionXYZ[2] == 1) // single plane, check only x and y
                {
                    if (planeUnitXYZ[0] == planeUnitXYZ[1])
                    {
                        PlaneUnitIsAvailable = true;
                        PlaneUnit = planeUnitXYZ[0];
                        LenghUnitIsAvailable = true;
                        LenghUnit = planeUnitXYZ[0];
                    }
                }
                else
                {
                    if (planeUnitXYZ[0] == planeUnitXYZ[1] && planeUnitXYZ[1] == planeUnitXYZ[2])
                    {
                        PlaneUnitIsAvailable = true;
                        PlaneUnit = planeUnitXYZ[0];
                        LenghUnitIsAvailable = true;
                        LenghUnit = planeUnitXYZ[0];
                    }
                }
            }
        }

        private void LookForZeissStagePosition()
        {

            // ImagePlanePositions are taken from Origins
            var dims = MetaDataDictionary
                .Where(item => Regex.IsMatch(item.Key, @"Origin[XYZ]$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                .OrderBy(x => x.Key).ToList();

            if (dims.Count >= 2)
            {
                planeUnitIsAvailableXYZ = new bool[3];
                // Sorting OriginX, OriginY and OriginZ keeps X and Y at indices 0 and 1. Z is
                // skipped even when it is present.
                for (int i = 0; i < 2; i++) // last dimension Z is not offered
                {
                    double unitVal;
                    planeUnitIsAvailableXYZ[i] = dims[i].Value.TryParseDouble(out unitVal);
                    if (planeUnitIsAvailableXYZ[i])
                    {
                        // Zeiss origins are given the unit "mm", and the plane unit is reported
                        // once Y parses.
                        planeUnitXYZ[i] = "mm";
                        if (i == 1)
                        {
                            if (DimXYZRealIsAvailable[i])
                            {
                                // Half the image height is added to the Y origin before Y is
                                // negated. For example, with an origin of 1.0 and a height of 0.2,
                                // Y becomes -(1.0 + 0.1) = -1.1.
                                unitVal += GetHeight() / 2; // add half of the size of the image in height
                            }
                            unitVal = -unitVal; // Y-direction in Zeiss is flipped
                            PlaneUnitIsAvailable = true;
                            PlaneUnit = planeUnitXYZ[i];
                        }
                        ImagePlanePositionXYZ[i] = unitVal;
                    }
                }
            }
        }

        /// <summary>
        /// Verifies if the length unit is available, and provides the correct one.
        /// </summary>
        /// <param name="planeUnit">The tested length unit.</param>
        /// <param name="planeIndex">The index corresponding the unit.</param>
        /// <returns>true if the length unit is available.</returns>
        private bool VerifyPlaneUnitIsAvailable(ref string planeUnit, int planeIndex)
        {
            bool planeUnitIsAvailable = true;

            // check if sample plane unit is available
            if (string.Compare(planeUnit, notAvailable, StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                planeUnitIsAvailable = false;
            }

            // check if reference frame is used
            else if (lenghtUnitIsAvailableXYZ[planeIndex] && string.Compare(planeUnit, refFrame, StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                // Assume that reference frame and image dimension units are the same
                planeUnit = lenghtUnitXYZ[planeIndex];
            }

            return planeUnitIsAvailable;
        }

        /// <summary>
        /// Initializes the plane unit, if available.
        /// </summary>
        /// <remarks>
        ///  As after International System of Units (SI) the metre (symbol m) is the basic unit of length.
        ///  The Least Absolute Precision (LAP) is undefined if the length unit is an abstract unit
        ///  or “reference frame”. Moreover, the PlaneUnit can change between different ImagePlanePosition
        ///  dimensions, especially in RIFF files. LAP should be set to metre then.
        /// </remarks>
        private void InitPlaneUnit(IDictionary<string, BioFormatMetadata> imagePlaneMetaDataDictionary)
        {
            // Fresh flags are used here, so availability left over from earlier reads is cleared.
            planeUnitIsAvailableXYZ = new bool[3];

            // x-direction: look for x unit
            string planeUnit = imagePlaneMetaDataDictionary["ImagePlanePositionXUnit[0]"][0];
            planeUnitIsAvailableXYZ[0] = VerifyPlaneUnitIsAvailable(ref planeUnit, 0);
            if (planeUnitIsAvailableXYZ[0])
            {
                planeUnitXYZ[0] = planeUnit;
            }

            // y-direction: look for y unit.
            planeUnit = imagePlaneMetaDataDictionary["ImagePlanePositionYUnit[0]"][0];
            planeUnitIsAvailableXYZ[1] = VerifyPlaneUnitIsAvailable(ref planeUnit, 1);
            if (planeUnitIsAvailableXYZ[1])
            {
                planeUnitXYZ[1] = planeUnit;
            }

            // z-direction: look for z unit.
            planeUnit = imagePlaneMetaDataDictionary["ImagePlanePositionZUnit[0]"][0];
            planeUnitIsAvailableXYZ[2] = VerifyPlaneUnitIsAvailable(ref planeUnit, 2);
            if (planeUnitIsAvailableXYZ[2])
            {
                planeUnitXYZ[2] = planeUnit;
            }

            // For single-plane images the Z unit is ignored. For stacks, all three axes must be
            // available and equal before PlaneUnit is set.
            if (DimensionXYZ[2] == 1)  // single-plane image
            {
                if (planeUnitIsAvailableXYZ[0] && planeUnitIsAvailableXYZ[1] && planeUnitXYZ[0] == planeUnitXYZ[1])
                {
                    PlaneUnitIsAvailable = true;
                    PlaneUnit = planeUnitXYZ[0];
                }
            }
            else
            { // multi-plane image
                if (planeUnitIsAvailableXYZ[0] && planeUnitIsAvailableXYZ[1] && planeUnitIsAvailableXYZ[2]
                    && planeUnitXYZ[0] == planeUnitXYZ[1] && planeUnitXYZ[1] == planeUnitXYZ[2])
                {
                    PlaneUnitIsAvailable = true;
                    PlaneUnit = planeUnitXYZ[0];
                }
            }
        }

        /// <summary>
        /// Initializes the lenght unit, if available.
        /// </summary>
        /// <remarks>
        ///  As after International System of Units (SI) the metre (symbol m) is the basic unit of length.
        ///  The Least Absolute Precision (LAP) is undefined if the length unit is an abstract unit
        ///  or “reference frame”. Moreover, the LenghUnit can change between different DimensionXYZ
        ///  dimensions; e.g. IvF stores micrometers for X/Y and millimeters for Z. LAP should be set to metre then.
        /// </remarks>
        private void InitLengthUnit()
        {
            lenghtUnitIsAvailableXYZ = new bool[3];

            // x-direction: look for x unit
            if (string.Compare(MetaDataDictionary["PixelsPhysicalSizeXUnit"][0], "NotAvailable", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                lenghtUnitIsAvailableXYZ[0] = false;
            }
            else
            {
                lenghtUnitIsAvailableXYZ[0] = true;
                lenghtUnitXYZ[0] = MetaDataDictionary["PixelsPhysicalSizeXUnit"][0];
            }

            // y-direction: look for y unit
            if (string.Compare(MetaDataDictionary["PixelsPhysicalSizeYUnit"][0], "NotAvailable", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                lenghtUnitIsAvailableXYZ[1] = false;
            }
            else
            {
                lenghtUnitIsAvailableXYZ[1] = true;
                lenghtUnitXYZ[1] = MetaDataDictionary["PixelsPhysicalSizeYUnit"][0];
            }

            // z-direction: look for z unit
            if (string.Compare(MetaDataDictionary["PixelsPhysicalSizeZUnit"][0], "NotAvailable", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                lenghtUnitIsAvailableXYZ[2] = false;
            }
            else
            {
                lenghtUnitIsAvailableXYZ[2] = true;
                lenghtUnitXYZ[2] = MetaDataDictionary["PixelsPhysicalSizeZUnit"][0];
            }

            // One unit is reported only when every relevant axis shares it. For example,
            // micrometres for X and Y with millimetres for Z on a stack leaves
            // LenghUnitIsAvailable false.
            if (DimensionXYZ[2] == 1)  // single-plane image
            {
                if (lenghtUnitIsAvailableXYZ[0] && lenghtUnitIsAvailableXYZ[1] && lenghtUnitXYZ[0] == lenghtUnitXYZ[1])
                {
                    LenghUnitIsAvailable = true;
                    LenghUnit = lenghtUnitXYZ[0];
                }
            }
            else
            { // multi-plane image
                if (lenghtUnitIsAvailableXYZ[0] && lenghtUnitIsAvailableXYZ[1] && lenghtUnitIsAvailableXYZ[2] && lenghtUnitXYZ[0] == lenghtUnitXYZ[1] && lenghtUnitXYZ[1] == lenghtUnitXYZ[2])
                {
                    LenghUnitIsAvailable = true;
                    LenghUnit = lenghtUnitXYZ[0];
                }
            }
        }

        #endregion

        /// <summary>
        /// Provides the size in bytes of the PixelType.
        /// </summary>
        static Dictionary<PixelType, int> PixelTypeSizes = new Dictionary<PixelType, int>
        {
            {BioFormats.PixelType.Unknown, 1},
            {BioFormats.PixelType.INT8, 1},
            {BioFormats.PixelType.UINT8, 1},
            {BioFormats.PixelType.INT16, 2},
            {BioFormats.PixelType.UINT16, 2},
            {BioFormats.PixelType.INT32, 4},
            {BioFormats.PixelType.UINT32, 4},
            {BioFormats.PixelType.FLOAT, 4},
            {BioFormats.PixelType.DOUBLE, 8}
        };

        /// <summary>
        /// Reference frame information string in metadata.
        /// </summary>
        private static readonly string refFrame = "reference frame";

        /// <summary>
        /// NotAvailable information string in metadata.
        /// </summary>
        private static readonly string notAvailable = "NotAvailable";
    }
}
