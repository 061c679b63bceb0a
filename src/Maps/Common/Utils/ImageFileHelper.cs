/*
 * Opens one image, either from a file (TIFF, MRC, PNG, BMP, JPEG or any format the bioformats
 * reader accepts) or from one image of an AlrinorImageMatrix or ZenvetoImageMatrix. It publishes
 * the image's pixel size, pixel format, physical calibration and plane, channel and time counts as
 * properties. OpenImageFile or OpenImageMatrix picks an importer mode and fills those properties;
 * GetImageParts then streams the pixels lazily as ImagePart pieces (tiles, strip groups, stripes
 * or the whole image), converted to the PixelFormat chosen at open time. A libtiff handle, when
 * one is open, outranks the mode in GetImageParts, so every open path closes the handle of an
 * earlier file. The current series, z plane, channel and time frame are shared state: in matrix
 * modes changing them reselects the matrix image, and in bioformats mode GetBioTiles reads them
 * when it runs.
 */
namespace Maps.Common.Utils
{
    using BitMiracle.LibTiff.Classic;
    using Rendario.Applications.Perseus.Base.Types;
    using Maps.Common.Types;
    using Maps.Common.Utils.BioFormats;
    using Maps.Common.Utils.AlrinorImageMatrix;
    using Properties;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using ZenvetoImageMatrix;

    /// <summary>
    /// Helps working with images in memory and on file.
    /// </summary>
    public class ImageFileHelper : IDisposable
    {
        #region Private Enums

        /// <summary>
        /// Tells GetImageParts, UpdateBasedOnCurrentSeries and the selection setters which reader
        /// is active. The libtiff path sets no mode of its own and is recognised only by a non-null
        /// tiff handle.
        /// </summary>
        private enum ImporterMode
        {
            Normal,
            /// <summary>
            /// Read through MrcFileHelper, which yields its own stripes.
            /// </summary>
            Mrc,
            /// <summary>
            /// Read through BioFormatReader, which has series, z planes, channels and time frames.
            /// </summary>
            Bioformats,
            /// <summary>
            /// One image of an AlrinorImageMatrix, found through IndexedImages by series and then
            /// through Images by plane, channel and time.
            /// </summary>
            AlrinorMatrix,
            /// <summary>
            /// One image of a ZenvetoImageMatrix, found through Images by series and then by plane,
            /// channel and time.
            /// </summary>
            ZenvetoMatrix,
            Xlef
        }

        #endregion

        #region Public Classes

        /// <summary>
        /// Represents image part.
        /// </summary>
        [SuppressMessage("StyleCop.CSharp.OrderingRules", "SA1201:ElementsMustAppearInTheCorrectOrder", Justification = "Reviewed.")]
        public class ImagePart
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="ImagePart" /> class.
            /// </summary>
            /// <param name="rect">The part of image.</param>
            /// <param name="imageBuffer">An image part.</param>
            public ImagePart(System.Drawing.Rectangle rect, ImageBuffer imageBuffer)
            {
                // Rect is in whole-image pixel coordinates, so a consumer places the buffer at
                // Rect.X, Rect.Y; its width and height match the buffer's width and height.
                this.Rect = rect;
                this.ImageBuffer = imageBuffer; 
            }

            /// <summary>
            /// Gets the part of the image buffer in image coordinates.
            /// </summary>
            public System.Drawing.Rectangle Rect { get; }

            /// <summary>
            /// Gets an image part.
            /// </summary>
            public ImageBuffer ImageBuffer { get; }
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// Set by OpenImageFile for MRC, WPF-decoded and bioformats files and by OpenImageMatrix;
        /// the libtiff branch of OpenImageFile leaves it as it was.
        /// </summary>
        private ImporterMode importerMode;
        /// <summary>
        /// 8 * 1024 * 1024 = 8,388,608. GetImageParts and CalculateStripeHeight compare it with a
        /// pixel count, and GetTiffStrips compares it with a byte count of strips.
        /// </summary>
        private const int MaxImageSize = 8 * 1024 * 1024;
        /// <summary>
        /// Read by GetImageInStripes and GetWholeImage and shown through ImageName; the matrix
        /// update methods overwrite it with the path of the selected image.
        /// </summary>
        private string filename;

        // These are used for TIFF loading.
        private Tiff tiff;

        // These are used for bioformats loading.
        private bool convertToGrayscale;
        /// <summary>
        /// When set, GetBioTiles reads file channel CurrentChannel / ColorChannels and extracts
        /// component CurrentChannel % ColorChannels of it into a grayscale buffer.
        /// </summary>
        private bool splitColorChannels;
        /// <summary>
        /// Backing field for CurrentSeries; it indexes the bioformats series, Alrinor IndexedImages
        /// or Zenveto Images, depending on the mode.
        /// </summary>
        private int currentSeries = 0;
        /// <summary>
        /// True when the reader or matrix supplied channel colors; only when it is false does
        /// GetBioTiles derive the current channel's color from pixel data.
        /// </summary>
        private bool knownColors;

        /// <summary>
        /// Last value announced through ProgressChanged; the setter keeps it unchanged when the new
        /// value is equal within the comparison tolerance.
        /// </summary>
        private double progress;
        /// <summary>
        /// Reader for the open MRC file; its ProgressChanged events are forwarded to Progress by
        /// OpenImageFile.
        /// </summary>
        private MrcFileHelper mrc = null;
        private BioFormatReader bioFormatReader;
        private AlrinorImageMatrix.AlrinorImageMatrix alrinorImageMatrix;
        private ZenvetoImageMatrix.ZenvetoImageMatrix zenvetoImageMatrix;
        /// <summary>
        /// Backing fields for the plane, channel and time selection. The matrix update methods
        /// write these directly rather than through the properties, so assigning them does not
        /// start another image lookup.
        /// </summary>
        private int currentChannel = 0;
        private int currentZPlane = 0;
        private int currentTimeFrame = 0;

        /// <summary>
        /// Passed as the precision argument of Decimal.DoubleEqualsWithPrecision in the Progress
        /// setter.
        /// </summary>
        private const int FloatingPointComparaisonTolerance = 10;
        /// <summary>
        /// Whole-image buffer that GetImageBuffer refills when format and size match and replaces
        /// otherwise; Dispose releases it.
        /// </summary>
        private ImageBuffer auxImageBuffer;
        #endregion

        #region Public Events

        /// <summary>
        /// Event raised when progress changes.
        /// </summary>
        public event EventHandler ProgressChanged;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the image name.
        /// </summary>
        public string ImageName
        {
            get
            {
                // In matrix modes this follows the selected image's file, since the update methods
                // overwrite filename.
                return Path.GetFileName(this.filename);
            }
        }

        /// <summary>
        /// Gets or sets the 0 based index of loaded series.
        /// </summary>
        public int CurrentSeries
        {
            get
            {
                return this.currentSeries;
            }

            set
            {
                // Assigning the current value does nothing in any mode, so resetting an already
                // zero series never throws or reloads.
                if (this.currentSeries != value)
                {
                    // Only bioformats files and Alrinor and Zenveto matrices may change series here. Any
                    // other mode throws, even before the range is checked.
                    if (this.importerMode != ImporterMode.Bioformats && this.importerMode != ImporterMode.AlrinorMatrix && this.importerMode != ImporterMode.ZenvetoMatrix)
                    {
                        throw new NotSupportedException("Cannot change series number on non-bioformat or matrix file.");
                    }

                    if (this.importerMode == ImporterMode.Bioformats)
                    {
                        // Valid series run from 0 to GetSeriesCount() - 1; with three series,
                        // assigning 3 or -1 throws and leaves the field unchanged.
                        if (value < 0 || value >= this.bioFormatReader.GetSeriesCount())
                        {
                            throw new System.ArgumentOutOfRangeException(String.Format("Cannot change series number to {0}. Value must be in range <{1}, {2}>.", value, 0, this.bioFormatReader.GetSeriesCount()));
                        }
                    }
                    else if (this.importerMode == ImporterMode.AlrinorMatrix)
                    {
                        // Matrix series are checked against the number of entries in the matrix's
                        // Images.
                        if (value < 0 || value >= this.alrinorImageMatrix.Images.Count)
                        {
                            throw new System.ArgumentOutOfRangeException(String.Format("Cannot change series number to {0}. Value must be in range <{1}, {2}>.", value, 0, this.alrinorImageMatrix.Images.Count));
                        }
                    }
                    else if (this.importerMode == ImporterMode.ZenvetoMatrix)
                    {
                        if (value < 0 || value >= this.zenvetoImageMatrix.Images.Count)
                        {
                            throw new System.ArgumentOutOfRangeException(String.Format("Cannot change series number to {0}. Value must be in range <{1}, {2}>.", value, 0, this.zenvetoImageMatrix.Images.Count));
                        }
                    }

                    // The field is written before UpdateBasedOnCurrentSeries because that method
                    // reads CurrentSeries to pick the image information or matrix image.
                    this.currentSeries = value;
                    this.UpdateBasedOnCurrentSeries();
                }
            }
        }

        /// <summary>
        /// Gets the series names.
        /// </summary>
        public ReadOnlyCollection<string> SeriesNames { get; private set; }

        /// <summary>
        /// Gets the image width in pixels.
        /// </summary>
        public int PixelWidth { get; private set; }

        /// <summary>
        /// Gets the image height in pixels.
        /// </summary>
        public int PixelHeight { get; private set; }

        /// <summary>
        /// Gets the image pixel format.
        /// </summary>
        public PixelFormat PixelFormat { get; private set; }

        /// <summary>
        /// Gets number of color significant bits in camera image.
        /// </summary>
        public int? CameraRangeBits { get; private set; }

        /// <summary>
        /// Gets or sets the 0 based index of the loaded z plane.
        /// </summary>
        public int CurrentZPlane
        {
            get
            {
                return this.currentZPlane;
            }

            set
            {
                // The field is stored first, so the lookup searches for the new plane. In matrix
                // modes the matching image then replaces all image properties, or the lookup
                // throws ArgumentOutOfRangeException when none matches; in other modes only the
                // field changes, and GetBioTiles reads it later.
                this.currentZPlane = value;
                if (this.importerMode == ImporterMode.AlrinorMatrix)
                {
                    this.FindAndUpdateCurrentAlrinorImage();
                }
                else if (this.importerMode == ImporterMode.ZenvetoMatrix)
                {
                    this.FindAndUpdateCurrentZenvetoImage();
                }
            }
        }

        /// <summary>
        /// Gets the total number of z planes.
        /// </summary>
        public int NumZPlanes { get; private set; } = 1;

        /// <summary>
        /// Gets the ZPlane spacing, if the file supports it.
        /// </summary>
        public Length? ZPlaneSpacing { get; private set; } = null;

        /// <summary>
        /// Gets Z position values for each image plane.
        /// </summary>
        public Position[,,] ImagePlanePositions { get; private set; } = null;

        /// <summary>
        /// Gets Z focus values for each image plane.
        /// </summary>
        public Length?[,,] ImagePlaneFocuses { get; private set; } = null;

        /// <summary>
        /// Gets the channel names, if file supports it.
        /// </summary>
        public string[] ChannelNames { get; private set; } = null;

        /// <summary>
        /// Gets or sets the 0 based index of the loaded channel.
        /// </summary>
        public int CurrentChannel
        {
            get
            {
                return this.currentChannel;
            }

            set
            {
                // Same order as for the z plane. In the Zenveto mode the new channel can also
                // change PixelFormat and CameraRangeBits, since those come from the matched
                // image's channel.
                this.currentChannel = value;
                if (this.importerMode == ImporterMode.AlrinorMatrix)
                {
                    this.FindAndUpdateCurrentAlrinorImage();
                }
                else if (this.importerMode == ImporterMode.ZenvetoMatrix)
                {
                    this.FindAndUpdateCurrentZenvetoImage();
                }
            }
        }

        /// <summary>
        /// Gets the total number of channels.
        /// </summary>
        public int NumChannels { get; private set; } = 1;

        /// <summary>
        /// Gets or sets the 0 based index of the loaded time.
        /// </summary>
        public int CurrentTimeFrame
        {
            get
            {
                return this.currentTimeFrame;
            }

            set
            {
                // Same order as for the z plane: store, then in matrix modes find the image at
                // this time frame with the current tile, plane and channel.
                this.currentTimeFrame = value;
                if (this.importerMode == ImporterMode.AlrinorMatrix)
                {
                    this.FindAndUpdateCurrentAlrinorImage();
                }
                else if (this.importerMode == ImporterMode.ZenvetoMatrix)
                {
                    this.FindAndUpdateCurrentZenvetoImage();
                }
            }
        }

        /// <summary>
        /// Gets the total number of time frames.
        /// </summary>
        public int NumTimeFrames { get; private set; } = 1;

        /// <summary>
        /// Gets the origin of the image, if file supports it.
        /// </summary>
        public Position? Origin { get; private set; } = null;

        /// <summary>
        /// Gets the rotation of the image, if file supports it.
        /// </summary>
        public Angle? Rotation { get; private set; } = null;

        /// <summary>
        /// Gets the width of the image, if file supports it.
        /// </summary>
        public Length? Width { get; private set; } = null;

        /// <summary>
        /// Gets the height of the image, if file supports it.
        /// </summary>
        public Length? Height { get; private set; } = null;

        /// <summary>
        /// Gets the colors of the channels, if file supports it.
        /// </summary>
        public Color[] ChannelColors { get; private set; } = new Color[] { Colors.White };

        /// <summary>
        /// Gets the progress of the opening.
        /// </summary>
        public double Progress 
        { 
            get
            {
                return this.progress;
            }

            private set
            {
                // Values equal to the stored one within the tolerance raise no ProgressChanged, so
                // readers can assign Progress on every part without flooding listeners.
                if (!Maps.Common.Types.Decimal.DoubleEqualsWithPrecision(this.progress, value, ImageFileHelper.FloatingPointComparaisonTolerance))
                {
                    this.progress = value;
                    this.OnProgressChanged();
                }
            }
        }

        /// <summary>
        /// Gets the transform of the image, if file supports it.
        /// </summary>
        public Matrix Transform { get; set; }

        #endregion

        #region Constructor and Open

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageFileHelper"/> class.
        /// </summary>
        public ImageFileHelper()
        {
            // Until a file or matrix is opened, GetImageParts falls to the WPF stripe reader,
            // which needs filename.
            this.importerMode = ImporterMode.Normal;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageFileHelper"/> class.
        /// </summary>
        /// <param name="filename">The filename.</param>
        public ImageFileHelper(string filename) : this()
        {
            // Opens with useBioformats false, so a .tif or .tiff goes to libtiff, .mrc to
            // MrcFileHelper and every other extension to the WPF decoder.
            this.OpenImageFile(filename);
        }

        /// <summary>
        /// Returns null after logging the exception when loading fails, instead of throwing.
        /// </summary>
        public static Rendario.Imaging.RawImage LoadRawImage(string pathToImage)
        {
            try
            {
                // A path with any character at code 128 or above is loaded by its bare file name,
                // with its parent folder made the current directory. The finally block restores
                // the previous current directory even when Load throws.
                if (ImageFileHelper.HasUnicodeCharacters(pathToImage))
                {
                    var original = Directory.GetCurrentDirectory();
                    Directory.SetCurrentDirectory(Directory.GetParent(pathToImage).FullName);
                    try
                    {
                        Rendario.Imaging.RawImage rawImage = Rendario.Imaging.IO.ImageFileReader.Load(Path.GetFileName(pathToImage));
                        return rawImage;
                    }
                    finally
                    {
                        Directory.SetCurrentDirectory(original);
                    }
                }
                else
                {
                    return Rendario.Imaging.IO.ImageFileReader.Load(pathToImage);
                }
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("Couldn't load raw image: {0}", ex), null);
                return null;
            }
        }

        /// <summary>
        /// Opens the image file.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <param name="useBioformats">if set to <c>true</c> [use bioformats].</param>
        public void OpenImageFile(string filename, bool useBioformats = false)
        {
            // Dimensions, selections, physical size, origin, the channel color list and progress
            // are reset before the format is probed. ChannelNames, Rotation, Transform and the
            // plane arrays are assigned only by the readers that supply them.
            this.NumZPlanes = 1;
            this.CurrentZPlane = 0;
            this.NumChannels = 1;
            this.CurrentChannel = 0;
            this.NumTimeFrames = 1;
            this.CurrentTimeFrame = 0;
            this.CurrentSeries = 0;
            this.Width = null;
            this.Height = null;
            this.Origin = null;
            this.convertToGrayscale = false;
            this.splitColorChannels = false;
            this.ChannelColors = new Color[] { Colors.White };
            // Resetting to 0 raises ProgressChanged only when the previous progress was not
            // already 0.
            this.Progress = 0;

            // A TIFF handle from an earlier file is closed, because GetImageParts reads from it
            // before it looks at the mode.
            if (this.tiff != null)
            {
                this.tiff.Dispose();
                this.tiff = null;
            }

            this.filename = filename;

            // Lowercased so the .tif and .mrc prefix tests below match any casing;
            // StartsWith(".tif") accepts both .tif and .tiff.
            string extension = Path.GetExtension(filename).ToLower();
            bool useDefaultImporter = false;
            if (extension != null && extension.StartsWith(".tif"))
            {
                if (useBioformats)
                {
                    // TIFF files carrying private microscope metadata are loaded with the default TIFF loader,
                    // all others with bioformats.
                    try
                    {
                        // The TIFF is opened only to test the two private-data flags. If opening
                        // or reading throws, useDefaultImporter stays false and the file falls
                        // through to bioformats below.
                        using (var tifstream = new Rendario.Imaging.IO.TiffFileReader(filename))
                        {
                            if (tifstream.HasRendarioXtPrivateData || tifstream.HasRendarioXmlPrivateData)
                            {
                                useDefaultImporter = true;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // Without bioformats every .tif or .tiff file is read by libtiff.
                    useDefaultImporter = true;
                }
            }

            if (useDefaultImporter)
            {
                // The handle stays open until the next open or Dispose, because GetImageParts
                // reads the pixels from it later. The mode is not changed here, since the handle
                // alone selects the TIFF path.
                this.tiff = Tiff.Open(filename, "r");
                if (this.tiff == null)
                {
                    throw new FileLoadException("Image file " + filename + " not found.");
                }

                this.PixelWidth = this.tiff.Width();
                this.PixelHeight = this.tiff.Height();
                // A file format missing from SupportedPixelFormats is replaced by
                // FallbackPixelFormat; the TIFF readers then convert every part from the file
                // format to it.
                this.PixelFormat = ImageUtilities.SupportedPixelFormats.Contains(this.tiff.PixelFormat()) ? this.tiff.PixelFormat() : ImageUtilities.FallbackPixelFormat;
                this.CameraRangeBits = null;

                // One unnamed series, so SeriesNames has exactly one entry on this path.
                this.SeriesNames = new List<string> { string.Empty }.AsReadOnly();
            }
            else if (extension != null && extension.StartsWith(".mrc"))
            {
                this.importerMode = ImporterMode.Mrc;
                this.mrc = new MrcFileHelper(filename);
                this.PixelWidth = this.mrc.PixelWidth;
                this.PixelHeight = this.mrc.PixelHeight;
                this.PixelFormat = this.mrc.PixelFormat;
                this.CameraRangeBits = null;
                // Forwards the MRC reader's progress, with the same tolerance filtering as every
                // other Progress update.
                this.mrc.ProgressChanged += (o, e) => { this.Progress = this.mrc.Progress; };

                this.SeriesNames = new List<string> { string.Empty }.AsReadOnly();
            }
            else
            {
                // Without bioformats, or for .png, .bmp, .jpg and .jpeg even with it, the file is
                // decoded by WPF; any other extension with bioformats goes to BioFormatReader. A
                // .tif that reaches this point always goes to bioformats, because without
                // bioformats every .tif went to libtiff above.
                if (!useBioformats || (extension != null &&
                    (string.Equals(extension, ".png", StringComparison.InvariantCultureIgnoreCase) ||
                    string.Equals(extension, ".bmp", StringComparison.InvariantCultureIgnoreCase) ||
                    string.Equals(extension, ".jpg", StringComparison.InvariantCultureIgnoreCase) ||
                    string.Equals(extension, ".jpeg", StringComparison.InvariantCultureIgnoreCase))))
                {
                    this.importerMode = ImporterMode.Normal;

                    // The reader of an earlier bioformats file is released, since the WPF path
                    // does not use it.
                    if (this.bioFormatReader != null)
                    {
                        bioFormatReader.Dispose();
                        this.bioFormatReader = null;
                    }

                    this.SeriesNames = new List<string> { string.Empty }.AsReadOnly();

                    using (Stream imageStream = (Stream)new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        BitmapCreateOptions options = BitmapCreateOptions.PreservePixelFormat;

                        // Only the first frame is decoded here, for its size and format;
                        // GetImageInStripes opens the file and decodes it again when parts are
                        // requested.
                        BitmapFrame frame = BitmapDecoder.Create(imageStream, options, BitmapCacheOption.Default).Frames[0];
                        this.PixelWidth = frame.PixelWidth;
                        this.PixelHeight = frame.PixelHeight;
                        this.PixelFormat = ImageUtilities.SupportedPixelFormats.Contains(frame.Format) ? frame.Format : ImageUtilities.FallbackPixelFormat;
                        this.CameraRangeBits = null;
                    }
                }
                else
                {
                    this.importerMode = ImporterMode.Bioformats;
                    this.bioFormatReader = new BioFormatReader();
                    this.bioFormatReader.Initialize();
                    // The file is given to the reader only after CanRead accepts it; otherwise the
                    // open fails with the extension in the message.
                    if (this.bioFormatReader.CanRead(filename))
                    {
                        this.bioFormatReader.SetImageToRead(filename);
                        int seriesCount = this.bioFormatReader.GetSeriesCount();
                        List<string> seriesNames = new List<string>(seriesCount);
                        // Series names are collected in series order, so index i of SeriesNames
                        // describes CurrentSeries i.
                        for (int i = 0; i < seriesCount; i++)
                        {
                            string name = this.bioFormatReader.GetImageInformation(i).ImageName;
                            seriesNames.Add(name);
                        }
                        this.SeriesNames = seriesNames.AsReadOnly();

                        // Loads dimensions, format, calibration, plane counts and channel colors
                        // for CurrentSeries from the reader.
                        this.UpdateBasedOnCurrentSeries();
                    }
                    else
                    {
                        throw new Exception("Unknown image format: " + extension);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the image file.
        /// </summary>
        /// <param name="matrix">matrix</param>
        public void OpenImageMatrix(AlrinorImageMatrix.AlrinorImageMatrix matrix)
        {
            // The mode is set before CurrentSeries is assigned below, because the series setter
            // throws unless the mode is bioformats or a matrix.
            this.importerMode = ImporterMode.AlrinorMatrix;
            this.alrinorImageMatrix = matrix;

            // A TIFF handle from an earlier file is closed, because GetImageParts reads from it
            // before it looks at the mode.
            if (this.tiff != null)
            {
                this.tiff.Dispose();
                this.tiff = null;
            }

            List<string> seriesNames = new List<string>();
            foreach (var image in matrix.Images)
            {
                // One series per entry of Images, named after that image's file without its
                // extension, in Images order.
                seriesNames.Add(Path.GetFileNameWithoutExtension(image.ImageFile));
            }

            this.SeriesNames = seriesNames.AsReadOnly();

            this.Progress = 0;
            // If the matrix is empty and the series was not already 0, the range check throws
            // here.
            this.CurrentSeries = 0;
            // The series setter updates only when the value changes, so a series that was already
            // 0 would keep the previous image's properties without this explicit update.
            this.UpdateBasedOnCurrentSeries();
        }

        /// <summary>
        /// Opens the image file.
        /// </summary>
        /// <param name="matrix">matrix</param>
        public void OpenImageMatrix(ZenvetoImageMatrix.ZenvetoImageMatrix matrix)
        {
            this.importerMode = ImporterMode.ZenvetoMatrix;
            this.zenvetoImageMatrix = matrix;

            // A TIFF handle from an earlier file is closed, because GetImageParts reads from it
            // before it looks at the mode.
            if (this.tiff != null)
            {
                this.tiff.Dispose();
                this.tiff = null;
            }

            List<string> seriesNames = new List<string>();
            foreach (ZenvetoMatrixImage image in matrix.Images)
            {
                // Zenveto series are named from each image's ImageFilePath, in Images order.
                seriesNames.Add(Path.GetFileNameWithoutExtension(image.ImageFilePath));
            }

            this.SeriesNames = seriesNames.AsReadOnly();

            this.Progress = 0;
            this.CurrentSeries = 0;
            // This is called outright for the same reason as with the Alrinor matrix.
            this.UpdateBasedOnCurrentSeries();
        }

        #endregion

        #region Tags

        /// <summary>
        /// Gets the TIFF tag.
        /// </summary>
        /// <param name="tagIndex">Index of the tag.</param>
        /// <param name="valueIndex">Index of the value.</param>
        /// <returns>TIFF tag value or NULL if tag doesn't exist.</returns>
        public string GetTiffTag(ushort tagIndex, int valueIndex)
        {
            // Returns an empty string when no libtiff file is open, but null when the tag is
            // absent or valueIndex is past its last value.
            if (this.tiff == null)
            {
                return String.Empty;
            }

            // The numeric tag id is cast straight to TiffTag, so any tag number can be requested,
            // including private ones.
            BitMiracle.LibTiff.Classic.TiffTag tag = (BitMiracle.LibTiff.Classic.TiffTag)tagIndex;
            BitMiracle.LibTiff.Classic.FieldValue[] fieldValues = this.tiff.GetField(tag);
            if (fieldValues != null && fieldValues.Length > valueIndex)
            {
                return fieldValues[valueIndex].ToString();
            }

            return null;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets parts of image.
        /// </summary>
        /// <returns>Enumerator which returns ImagePart on each MoveNext.</returns>
        public IEnumerable<ImagePart> GetImageParts()
        {
            // Tiled TIFFs go tile by tile, multi-strip TIFFs in groups of strips, and a
            // single-strip TIFF whole when width * height <= MaxImageSize or else in scanline
            // stripes. For example, 4000 x 3000 = 12,000,000 pixels exceeds 8,388,608 and is read
            // in stripes. The readers are iterators: nothing is read until enumeration, and their
            // pinned buffers are freed only when enumeration ends or the enumerator is disposed.
            if (this.tiff != null)
            {
                if (this.tiff.IsTiled())
                {
                    return this.GetTiffTiles();
                }
                else if (this.tiff.NumberOfStrips() > 1)
                {
                    return this.GetTiffStrips();
                }
                else
                {
                    if (this.tiff.Height() * this.tiff.Width() <= MaxImageSize)
                    {
                        return this.GetWholeImage();
                    }
                    else
                    {
                        return this.GetTiffInStripes();
                    }
                }
            }
            else if (this.importerMode == ImporterMode.Mrc)
            {
                // MRC stripes use the same height rule as the other striped readers, computed from
                // the MRC width.
                return this.mrc.GetImageStripes(0, this.CalculateStripeHeight(this.mrc.PixelWidth));
            }
            else if (this.importerMode == ImporterMode.Bioformats)
            {
                return this.GetBioTiles();
            }
            else
            {
                // Normal or matrix mode without a TIFF handle: the file at filename is decoded by
                // WPF, which for matrix modes is the selected image's file.
                return this.GetImageInStripes();
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Chooses PixelFormat for a bioformats series and whether GetBioTiles must merge several
        /// interleaved color components into one gray value. Both flags are cleared first so a
        /// previous series cannot carry them over, and CameraRangeBits is null on every branch.
        /// </summary>
        private void InspectChannelsAndPixelType(ReaderImageInformation imageInfo)
        {
            this.convertToGrayscale = false;
            this.splitColorChannels = false;
            if (imageInfo.ColorChannels > 1 && imageInfo.SamplesPerPixel == 1)
            {
                if (imageInfo.PixelType == PixelType.INT16 || imageInfo.PixelType == PixelType.UINT16)
                {
                    // If we have color image, samples per pixel is 1 and we have 16 bit per pixel, then we know these are color channels,
                    // but since PixelFormats.Bgr48 or PixelFormats.Rgb48 does not exist, we must convert color to grayscale with 16 bpp.
                    this.PixelFormat = PixelFormats.Gray16;
                    this.CameraRangeBits = null;
                    this.convertToGrayscale = true;
                }
                else if (imageInfo.PixelType == PixelType.Unknown || imageInfo.PixelType == PixelType.UINT8)
                {
                   
                        // If we have color image, samples per pixel is 1 and we have 8 bit per pixel, then we know these are
                        // color channels so we convert color to grayscale with 8 bpp.
                        this.PixelFormat = PixelFormats.Gray8;
                        this.CameraRangeBits = null;
                        this.convertToGrayscale = true;
                    
                }
                else
                {
                    // If we don't know the type, try to set it to pixel type from Bioformat.
                    this.PixelFormat = ImageUtilities.SupportedPixelFormats.Contains(imageInfo.PixelFormat) ? imageInfo.PixelFormat : ImageUtilities.FallbackPixelFormat;
                    this.CameraRangeBits = null;
                }
            }
            else
            {
                // One color component, or components stored as separate samples: the reader's
                // format is used when supported, else the fallback.
                this.PixelFormat = ImageUtilities.SupportedPixelFormats.Contains(imageInfo.PixelFormat) ? imageInfo.PixelFormat : ImageUtilities.FallbackPixelFormat;
                this.CameraRangeBits = null;
            }
        }

        private void UpdateBasedOnCurrentSeries()
        {
            if (this.importerMode == ImporterMode.Bioformats)
            {
                ReaderImageInformation imageInfo = this.bioFormatReader.GetImageInformation(this.CurrentSeries);
                // DimensionXYZ holds X, Y and Z sizes in pixels; X and Y become the part grid of
                // GetBioTiles.
                this.PixelWidth = (int)imageInfo.DimensionXYZ[0];
                this.PixelHeight = (int)imageInfo.DimensionXYZ[1];
                this.Transform = imageInfo.Transform;

                this.InspectChannelsAndPixelType(imageInfo);

                // Origin is built only when the reader reports a plane unit; GetLength reads any
                // unit it cannot parse as micrometers.
                if (imageInfo.PlaneUnitIsAvailable)
                {
                    this.Origin = new Position(
                        this.GetLength(imageInfo.ImagePlanePositionXYZ[0], imageInfo.PlaneUnit),
                        this.GetLength(imageInfo.ImagePlanePositionXYZ[1], imageInfo.PlaneUnit),
                        this.GetLength(imageInfo.ImagePlanePositionXYZ[2], imageInfo.PlaneUnit));
                }
                else
                {
                    this.Origin = null;
                }

                // The reader's rotation value is always taken as degrees.
                this.Rotation = new Angle(imageInfo.Rotation, Angle.AngleUnit.Degree);

                // Physical width and height need both real X and Y sizes and a length unit;
                // otherwise both are cleared.
                if (imageInfo.DimXYZRealIsAvailable[0] && imageInfo.DimXYZRealIsAvailable[1] && imageInfo.LenghUnitIsAvailable)
                {
                    this.Width = this.GetLength(imageInfo.DimXYZReal[0], imageInfo.LenghUnit);
                    this.Height = this.GetLength(imageInfo.DimXYZReal[1], imageInfo.LenghUnit);
                }
                else
                {
                    this.Width = null;
                    this.Height = null;
                }

                this.NumZPlanes = (int)imageInfo.DimensionXYZ[2];
                // The middle plane is selected first: 7 planes give plane 3, 4 give plane 2 and 1
                // gives plane 0.
                this.CurrentZPlane = this.NumZPlanes / 2;
                this.NumTimeFrames = (int)imageInfo.Time;
                this.CurrentTimeFrame = 0;
                this.NumChannels = imageInfo.Channels;
                this.ChannelNames = imageInfo.ChannelNames;
                this.CurrentChannel = 0;
                this.ChannelColors = imageInfo.ChannelColors;
                // A null color array from the reader marks colors as unknown. Each channel then
                // starts white, and GetBioTiles may replace the current channel's entry with a
                // color measured from its pixels.
                this.knownColors = this.ChannelColors != null;
                if (!this.knownColors)
                {
                    this.ChannelColors = new Color[this.NumChannels];
                    for (int i = 0; i < this.NumChannels; i++)
                    {
                        this.ChannelColors[i] = Colors.White;
                    }
                }

                this.ZPlaneSpacing = imageInfo.ZPlaneSpacing;
                this.ImagePlanePositions = imageInfo.ImagePlanePositions;
            }
            else if (this.importerMode == ImporterMode.AlrinorMatrix)
            {
                // Alrinor images are found by series index through IndexedImages, while Zenveto uses
                // Images directly.
                AlrinorMatrixImage currentImage = this.alrinorImageMatrix.IndexedImages[this.CurrentSeries];
                this.UpdatePropertiesBasedOnCurrentMatrixImage(currentImage);
            }
            else if (this.importerMode == ImporterMode.ZenvetoMatrix)
            {
                ZenvetoMatrixImage currentImage = this.zenvetoImageMatrix.Images[this.CurrentSeries];
                this.UpdatePropertiesBasedOnCurrentMatrixImage(currentImage);
            }
        }

        /// <summary>
        /// Keeps the tile position (XIndex, YIndex) of the series image and takes the first entry
        /// of Images with that position and the requested plane, channel and time. That matching
        /// image, not the series image, then defines all properties.
        /// </summary>
        private void FindAndUpdateCurrentAlrinorImage()
        {
            AlrinorMatrixImage currentImage = this.alrinorImageMatrix.IndexedImages[this.CurrentSeries];
            AlrinorMatrixImage matchingImage = this.alrinorImageMatrix.Images.FirstOrDefault(delegate (AlrinorMatrixImage image)
            {
                return image.XIndex == currentImage.XIndex &&
                    image.YIndex == currentImage.YIndex &&
                    image.ZIndex == this.currentZPlane &&
                    image.CIndex == this.currentChannel &&
                    image.TIndex == this.currentTimeFrame;
            });

            if (matchingImage == null)
            {
                // No image of this tile has the requested combination, so the lookup throws with
                // the requested plane, channel and time in the message.
                throw new ArgumentOutOfRangeException("value", String.Format("No image of this tile has plane {0}, channel {1} and time {2}.", this.currentZPlane, this.currentChannel, this.currentTimeFrame));
            }

            this.UpdatePropertiesBasedOnCurrentMatrixImage(matchingImage);
        }

        private void FindAndUpdateCurrentZenvetoImage()
        {
            // The series image comes from Images here, not from an index list, and its Column and
            // Row fix the tile position for the search.
            ZenvetoMatrixImage currentImage = this.zenvetoImageMatrix.Images[this.CurrentSeries];
            ZenvetoMatrixImage matchingImage = this.zenvetoImageMatrix.Images.FirstOrDefault(delegate (ZenvetoMatrixImage image)
            {
                return image.Index.Column == currentImage.Index.Column &&
                    image.Index.Row == currentImage.Index.Row &&
                    image.Index.Plane == this.currentZPlane &&
                    image.Index.Channel == this.currentChannel &&
                    image.Index.TimeFrame == this.currentTimeFrame;
            });

            if (matchingImage == null)
            {
                // As for the Alrinor lookup, a missing plane, channel and time combination on this
                // tile throws with the requested values in the message.
                throw new ArgumentOutOfRangeException("value", String.Format("No image of this tile has plane {0}, channel {1} and time {2}.", this.currentZPlane, this.currentChannel, this.currentTimeFrame));
            }

            this.UpdatePropertiesBasedOnCurrentMatrixImage(matchingImage);
        }

        /// <summary>
        /// Copies size, transform, format, stage position and physical size from one Alrinor image,
        /// and writes its plane, channel and time indices to the backing fields rather than the
        /// properties, so no new lookup starts.
        /// </summary>
        private void UpdatePropertiesBasedOnCurrentMatrixImage(AlrinorMatrixImage currentImage)
        {
            this.filename = currentImage.ImageFile;
            this.PixelWidth = currentImage.PixelWidth;
            this.PixelHeight = currentImage.PixelHeight;
            this.Transform = currentImage.ImageTransform;
            this.PixelFormat = currentImage.PixelFormat;
            this.CameraRangeBits = null;
            this.Origin = new Position?(currentImage.StagePosition);
            this.Width = new Length?(currentImage.Width);
            this.Height = new Length?(currentImage.Height);
            this.currentZPlane = currentImage.ZIndex;
            this.currentChannel = currentImage.CIndex;
            this.currentTimeFrame = currentImage.TIndex;
            int xIndex = currentImage.XIndex;
            int yIndex = currentImage.YIndex;

            // Counts are asked of the matrix for this tile: planes for its channel and time, time
            // frames for its channel, channels for the tile. Channel and time are stored first
            // because these calls read them.
            this.NumZPlanes = this.alrinorImageMatrix.GetMaxZ(xIndex, yIndex, this.currentChannel, this.currentTimeFrame);
            this.NumTimeFrames = this.alrinorImageMatrix.GetMaxT(xIndex, yIndex, this.currentChannel);
            this.NumChannels = this.alrinorImageMatrix.GetMaxC(xIndex, yIndex);
            // Channel names and colors come from the whole matrix, not from this tile.
            this.ChannelNames = this.alrinorImageMatrix.ChannelNames.ToArray();
            this.ChannelColors = this.alrinorImageMatrix.ChannelColors.ToArray();
            this.knownColors = this.ChannelColors != null;
            if (!this.knownColors)
            {
                this.ChannelColors = new Color[this.NumChannels];
                for (int i = 0; i < this.NumChannels; i++)
                {
                    this.ChannelColors[i] = Colors.White;
                }
            }
        }

        /// <summary>
        /// Size and physical size come from the matrix's tile settings, format and camera range
        /// from the image's channel, and plane, time and channel counts from the matrix as a whole.
        /// Indices go to the backing fields, as in the Alrinor overload.
        /// </summary>
        private void UpdatePropertiesBasedOnCurrentMatrixImage(ZenvetoMatrixImage currentImage)
        {
            this.filename = currentImage.ImageFilePath;
            this.PixelWidth = currentImage.ImageMatrix.TilePixelWidth;
            this.PixelHeight = currentImage.ImageMatrix.TilePixelHeight;
            this.Transform = currentImage.ImageTransform;
            // Format and CameraRangeBits depend on the image's channel, so switching channel can
            // change the pixel format that GetImageParts converts to.
            this.PixelFormat = currentImage.ImageMatrix.Channels[currentImage.Index.Channel].PixelFormat;
            this.CameraRangeBits = currentImage.ImageMatrix.Channels[currentImage.Index.Channel].CameraRangeBits;
            this.Origin = new Position?(currentImage.Position.StagePosition);
            this.Width = new Length?(currentImage.ImageMatrix.TileWidth);
            this.Height = new Length?(currentImage.ImageMatrix.TileHeight);
            this.currentZPlane = currentImage.Index.Plane;
            this.currentChannel = currentImage.Index.Channel;
            this.currentTimeFrame = currentImage.Index.TimeFrame;

            this.NumZPlanes = currentImage.ImageMatrix.NumPlanes;
            this.NumTimeFrames = currentImage.ImageMatrix.NumTimeFrames;
            this.NumChannels = currentImage.ImageMatrix.Channels.Count;

            // Plane positions, plane focuses and z spacing are computed only for stacks of more
            // than one plane in a matrix that has images.
            if (this.NumZPlanes > 1 && currentImage.ImageMatrix.Images.Count > 0)
            {
                // Arrays are indexed [plane, channel, time] and filled from every image of the
                // matrix, so each image's indices must lie within NumPlanes, Channels.Count and
                // NumTimeFrames. Images of different tiles share a cell, and the last one in
                // Images order stays in it.
                Position[,,] imagePlanePositions = new Position[this.NumZPlanes, this.NumChannels, this.NumTimeFrames];
                Length?[,,] imagePlaneFocuses = new Length?[this.NumZPlanes, this.NumChannels, this.NumTimeFrames];

                int minPlaneIndex = int.MaxValue;
                int maxPlaneIndex = int.MinValue;

                Length? minPlaneFocus = null;
                Length? maxPlaneFocus = null;
                Length? minPlaneZPosition = null;
                Length? maxPlaneZPosition = null;

                foreach (ZenvetoMatrixImage image in currentImage.ImageMatrix.Images)
                {
                    imagePlanePositions[image.Index.Plane, image.Index.Channel, image.Index.TimeFrame] = image.Position.StagePosition;
                    imagePlaneFocuses[image.Index.Plane, image.Index.Channel, image.Index.TimeFrame] = image.Position.Focus;

                    // Strict comparisons mean the first image met at the lowest and at the highest
                    // plane index supplies that plane's focus and stage Z.
                    if (minPlaneIndex > image.Index.Plane)
                    {
                        minPlaneIndex = image.Index.Plane;
                        minPlaneZPosition = image.Position.StagePosition.Z;
                        minPlaneFocus = image.Position.Focus;
                    }

                    if (maxPlaneIndex < image.Index.Plane)
                    {
                        maxPlaneIndex = image.Index.Plane;
                        maxPlaneZPosition = image.Position.StagePosition.Z;
                        maxPlaneFocus = image.Position.Focus;
                    }
                }

                this.ImagePlanePositions = imagePlanePositions;
                this.ImagePlaneFocuses = imagePlaneFocuses;

                // Spacing is the difference between the extreme planes divided by their index
                // distance, taken from focus when both focuses exist, else from stage Z. Focuses
                // of 10 and 14 micrometers at planes 0 and 4 give (14 - 10) / 4 = 1 micrometer;
                // when every image lies on one plane, no spacing is set.
                if (maxPlaneIndex > minPlaneIndex)
                {
                    if (maxPlaneFocus != null && minPlaneFocus != null)
                    {
                        var deltaPosition = maxPlaneFocus - minPlaneFocus;
                        var numPositions = maxPlaneIndex - minPlaneIndex;
                        this.ZPlaneSpacing = deltaPosition / numPositions;
                    }
                    else if (maxPlaneZPosition != null && minPlaneZPosition != null)
                    {
                        var deltaPosition = maxPlaneZPosition - minPlaneZPosition;
                        var numPositions = maxPlaneIndex - minPlaneIndex;
                        this.ZPlaneSpacing = deltaPosition / numPositions;
                    }
                }
            }

            // Names and colors follow the order of Channels, so entry i belongs to channel index
            // i.
            this.ChannelNames = currentImage.ImageMatrix.Channels.Select(c => c.Name).ToArray();
            this.ChannelColors = currentImage.ImageMatrix.Channels.Select(c => c.Color).ToArray();
            this.knownColors = this.ChannelColors != null;
            if (!this.knownColors)
            {
                this.ChannelColors = new Color[this.NumChannels];
                for (int i = 0; i < this.NumChannels; i++)
                {
                    this.ChannelColors[i] = Colors.White;
                }
            }
        }


        /// <summary>
        /// Raises the <see cref="ProgressChanged"/> event.
        /// </summary>
        private void OnProgressChanged()
        {
            this.ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reopens the file at filename, decodes its first frame with the decoder chosen by
        /// extension, converts it to PixelFormat when the formats differ, and yields full-width
        /// stripes cut out with CroppedBitmap.
        /// </summary>
        private IEnumerable<ImageFileHelper.ImagePart> GetImageInStripes()
        {
            // The file stays open across every yield, until enumeration ends or the enumerator is
            // disposed.
            using (Stream imageStream = new FileStream(this.filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                BitmapDecoder decoder;
                BitmapCreateOptions options = BitmapCreateOptions.PreservePixelFormat;
                string extension = Path.GetExtension(this.filename).ToLower();
                // Only these five extensions are decoded here; any other throws when enumeration
                // starts.
                switch (extension)
                {
                    case ".png":
                        decoder = new PngBitmapDecoder(imageStream, options, BitmapCacheOption.Default);
                        break;
                    case ".tif":
                    case ".tiff":
                        decoder = new TiffBitmapDecoder(imageStream, options, BitmapCacheOption.Default);
                        break;
                    case ".bmp":
                        decoder = new BmpBitmapDecoder(imageStream, options, BitmapCacheOption.Default);
                        break;
                    case ".jpg":
                    case ".jpeg":
                        decoder = new JpegBitmapDecoder(imageStream, options, BitmapCacheOption.Default);
                        break;
                    default:
                        throw new Exception("Unknown image format.");
                }

                BitmapSource source = decoder.Frames[0];
                BitmapSource correctFormat;
                if (source.Format != this.PixelFormat)
                {
                    correctFormat = new FormatConvertedBitmap(source, this.PixelFormat, null, 0);
                }
                else
                {
                    correctFormat = source;
                }

                // Width 4000 gives 2048-row stripes, so a 5000-row image gives ceil(5000 / 2048) =
                // 3 stripes.
                int stripeHeight = this.CalculateStripeHeight(correctFormat.PixelWidth);
                int stripecount = (int)Math.Ceiling((double)correctFormat.PixelHeight / stripeHeight);

                for (int stripeIndex = 0; stripeIndex < stripecount; stripeIndex++)
                {
                    Int32Rect rect = new Int32Rect(0, stripeIndex * stripeHeight, correctFormat.PixelWidth, stripeHeight);

                    // The last stripe is clipped to the image: in the example it starts at row
                    // 4096 and keeps 5000 - 4096 = 904 rows.
                    if (rect.Y + rect.Height > correctFormat.PixelHeight)
                    {
                        rect.Height = correctFormat.PixelHeight - rect.Y;
                    }

                    CroppedBitmap cropped = new CroppedBitmap(correctFormat, rect);

                    // Progress is the stream position over the file length, not the stripe count.
                    this.Progress = (double)imageStream.Position / imageStream.Length;
                    yield return new ImageFileHelper.ImagePart(
                        new System.Drawing.Rectangle(rect.X, rect.Y, rect.Width, rect.Height),
                        ImageBuffer.FromBitmapSource(cropped));
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.SpacingRules", "SA1000:KeywordsMustBeSpacedCorrectly", Justification = "Reviewed.")]
        private IEnumerable<ImageFileHelper.ImagePart> GetTiffInStripes()
        {
            // Serves single-strip TIFFs larger than MaxImageSize by reading scanline by scanline
            // into one pinned buffer sized for a stripe, converting each stripe to PixelFormat
            // when the file format was replaced at open time.
            int width = this.tiff.Width();
            int height = this.tiff.Height();

            PixelFormat filePixelFormat = this.tiff.PixelFormat();

            int stripeHeight = this.CalculateStripeHeight(width);
            int stripeCount = (int)Math.Ceiling((double)height / stripeHeight);

            int scanlineSize = this.tiff.ScanlineSize();

            // One stripe of raw rows, scanlineSize bytes each. It is pinned for the whole
            // enumeration so the addresses given to BitmapSource and ImageBuffer stay valid.
            byte[] rawData = new byte[scanlineSize * stripeHeight];
            GCHandle pinnedArray = GCHandle.Alloc(rawData, GCHandleType.Pinned);
            byte[] correctData = null;
            int correctDataStride = 0;
            int correctDataSize = 0;
            // A default handle stands for no conversion buffer; the finally block frees it only
            // when correctData was allocated.
            GCHandle pinnedCorrectArray = new GCHandle();

            // A second pinned buffer, laid out with the stride of PixelFormat, is needed only when
            // the file format differs from the open-time format.
            if (filePixelFormat != this.PixelFormat)
            {
                correctDataStride = ImageUtilities.GetStride(width, this.PixelFormat);
                correctDataSize = stripeHeight * correctDataStride;
                correctData = new byte[correctDataSize];
                pinnedCorrectArray = GCHandle.Alloc(correctData, GCHandleType.Pinned);
            }

            try
            {
                IntPtr pointer = pinnedArray.AddrOfPinnedObject();
                IntPtr correctPointer = IntPtr.Zero;
                if (correctData != null)
                {
                    correctPointer = pinnedCorrectArray.AddrOfPinnedObject();
                }

                // The scanline counter runs across stripes, so stripe k starts reading at row k *
                // stripeHeight.
                int currentScanline = 0;

                for (int stripeIndex = 0; stripeIndex < stripeCount; stripeIndex++)
                {
                    Int32Rect rect = new Int32Rect(0, stripeIndex * stripeHeight, width, stripeHeight);
                    if (rect.Y + rect.Height > height)
                    {
                        rect.Height = height - rect.Y;
                    }

                    // Set before the stripe is read, so three stripes report 0, 1/3 and 2/3, and
                    // this reader never reports 1.
                    this.Progress = (double)stripeIndex / stripeCount;

                    for (int i = 0; i < rect.Height; i++)
                    {
                        // Row i lands at offset i * scanlineSize; a shorter last stripe fills and
                        // uses only its first rect.Height rows.
                        this.tiff.ReadScanline(rawData, i * scanlineSize, currentScanline++, 0);
                    }

                    // For Bgra32 and Bgr24, bytes 0 and 2 of every pixel are exchanged in place,
                    // turning the red-first order TIFF stores into the blue-first order those
                    // formats use.
                    if (filePixelFormat == PixelFormats.Bgra32 || filePixelFormat == PixelFormats.Bgr24)
                    {
                        ImageFileHelper.SwapBlueRedChannels(pointer, scanlineSize, rect.Height, filePixelFormat.BitsPerPixel / 8);
                    }

                    if (filePixelFormat != this.PixelFormat)
                    {
                        // The raw stripe is described in the file format with the file stride,
                        // converted to PixelFormat and copied into the pinned conversion buffer,
                        // which the part is then built over.
                        BitmapSource partSource = BitmapSource.Create(rect.Width, rect.Height, 96, 96, filePixelFormat, null, pointer, scanlineSize * rect.Height, scanlineSize);
                        var convertedData = new FormatConvertedBitmap(partSource, this.PixelFormat, null, 0);
                        convertedData.CopyPixels(Int32Rect.Empty, correctPointer, correctDataSize, correctDataStride);
                        yield return new ImageFileHelper.ImagePart(
                            new System.Drawing.Rectangle(rect.X, rect.Y, rect.Width, rect.Height),
                            new ImageBuffer(correctPointer, correctDataStride, rect.Height, rect.Width, this.PixelFormat));
                    }
                    else
                    {
                        // Without conversion the part is built over the pinned raw buffer, which
                        // the next stripe's reads refill.
                        yield return new ImageFileHelper.ImagePart(
                          new System.Drawing.Rectangle(rect.X, rect.Y, rect.Width, rect.Height),
                          new ImageBuffer(pointer, scanlineSize, rect.Height, rect.Width, filePixelFormat));
                    }
                }
            }
            finally
            {
                // Runs when enumeration completes or the enumerator is disposed, unpinning the
                // buffers.
                pinnedArray.Free();
                if (correctData != null)
                {
                    pinnedCorrectArray.Free();
                }
            }
        }

        /// <summary>
        /// Returns the largest multiple of 1024 rows whose pixel count stays below MaxImageSize,
        /// but at least 1024. Width 4000 gives 2048, since 3072 * 4000 = 12,288,000 is too many;
        /// width 1000 gives 8192, since 9216 * 1000 = 9,216,000 is too many; width 10000 still
        /// gives 1024.
        /// </summary>
        private int CalculateStripeHeight(int pixeWidth)
        {
            int height = 1024;
            while ((height + 1024) * pixeWidth < ImageFileHelper.MaxImageSize)
            {
                height += 1024;
            }

            return height;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1119:StatementMustNotUseUnnecessaryParenthesis", Justification = "Reviewed.")]
        private IEnumerable<ImageFileHelper.ImagePart> GetWholeImage()
        {
            // A single-strip TIFF small enough is decoded whole by WPF instead of libtiff and
            // yielded as one part covering the image.
            using (Stream imageStream = new FileStream(this.filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                BitmapSource src = new TiffBitmapDecoder(imageStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default).Frames[0];
                BitmapSource srcCorrectFormat = (src.Format != this.PixelFormat) ? new FormatConvertedBitmap(src, this.PixelFormat, null, 0) : src;

                // Set before the only part is yielded, so listeners see completion as soon as it
                // arrives.
                this.Progress = 1;
                yield return new ImageFileHelper.ImagePart(
                          new System.Drawing.Rectangle(0, 0, srcCorrectFormat.PixelWidth, srcCorrectFormat.PixelHeight),
                          this.GetImageBuffer(srcCorrectFormat));
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1119:StatementMustNotUseUnnecessaryParenthesis", Justification = "Reviewed.")]
        private IEnumerable<ImageFileHelper.ImagePart> GetTiffStrips()
        {
            // Groups consecutive TIFF strips into stripes of whole strips and yields one part per
            // stripe, the last one only as tall as the rows that remain.
            int width = this.tiff.Width();
            int height = this.tiff.Height();
            int numberOfStrips = this.tiff.NumberOfStrips();
            int rowsPerStrip = this.tiff.RowsPerStrip();

            int stripsPerStripe = 1;
            // Adds strips while one more would still stay below MaxImageSize bytes and strips
            // remain; at least one strip is always used. With StripSize 1,000,000 bytes this stops
            // at 8 strips, since 9 * 1,000,000 exceeds 8,388,608.
            while ((stripsPerStripe + 1) * this.tiff.StripSize() < ImageFileHelper.MaxImageSize && stripsPerStripe < numberOfStrips)
            {
                stripsPerStripe++;
            }

            int stripeHeight = stripsPerStripe * rowsPerStrip;
            // Ceiling division. Height 1000 with 8 strips of 16 rows (stripeHeight 128) gives 8
            // stripes, the last 128 - (8 * 128 - 1000) = 104 rows.
            int numStripes = (height + (stripeHeight - 1)) / stripeHeight;
            int lastStripeHeight = stripeHeight - ((numStripes * stripeHeight) - height);
            Int32Rect rect = new Int32Rect(0, 0, width, stripeHeight);
            // Sized for a full stripe of strips and reused for every stripe, including the shorter
            // last one.
            byte[] stripsData = new byte[stripsPerStripe * this.tiff.StripSize()];
            GCHandle pinnedArray = GCHandle.Alloc(stripsData, GCHandleType.Pinned);
            byte[] correctData = null;
            int correctDataStride = 0;
            int correctDataSize = 0;
            GCHandle pinnedCorrectArray = new GCHandle();

            if (this.tiff.PixelFormat() != this.PixelFormat)
            {
                correctDataStride = ImageUtilities.GetStride(width, this.PixelFormat);
                correctDataSize = stripeHeight * correctDataStride;
                correctData = new byte[correctDataSize];
                pinnedCorrectArray = GCHandle.Alloc(correctData, GCHandleType.Pinned);
            }

            try
            {
                IntPtr pointer = pinnedArray.AddrOfPinnedObject();
                IntPtr correctPointer = IntPtr.Zero;

                if (correctData != null)
                {
                    correctPointer = pinnedCorrectArray.AddrOfPinnedObject();
                }

                // Every stripe but the last has full height and is yielded in this loop; the last
                // one is handled below with its own height and strip count.
                if (numStripes > 1)
                {
                    for (int i = 0; i < numStripes - 1; i++)
                    {
                        // Reads strips i * stripsPerStripe onward into the start of the buffer,
                        // replacing the previous stripe.
                        ReadStripe(this.tiff, stripsPerStripe, stripsData, rect, pointer, i * stripsPerStripe);
                        this.Progress = (double)i / numStripes;
                        if (this.tiff.PixelFormat() != this.PixelFormat)
                        {
                            // The stripe is described with the libtiff stride and the byte size of
                            // its strips, then converted and copied into the pinned conversion
                            // buffer.
                            BitmapSource partSource = BitmapSource.Create(width, stripeHeight, 96, 96, this.tiff.PixelFormat(), null, pointer, stripsPerStripe * this.tiff.StripSize(), this.tiff.Stride());
                            var convertedData = new FormatConvertedBitmap(partSource, this.PixelFormat, null, 0);
                            convertedData.CopyPixels(Int32Rect.Empty, correctPointer, correctDataSize, correctDataStride);
                            // The part's top row is the stripe's first strip times the rows per
                            // strip.
                            yield return new ImageFileHelper.ImagePart(
                                new System.Drawing.Rectangle(0, i * stripsPerStripe * rowsPerStrip, width, stripeHeight),
                                new ImageBuffer(correctPointer, correctDataStride, stripeHeight, width, this.PixelFormat));
                        }
                        else
                        {
                            yield return new ImageFileHelper.ImagePart(
                                new System.Drawing.Rectangle(0, i * stripsPerStripe * rowsPerStrip, width, stripeHeight),
                                new ImageBuffer(pointer, this.tiff.Stride(), stripeHeight, width, this.tiff.PixelFormat()));
                        }
                    }
                }

                // The last stripe reads the strips left over: in the example, 63 strips of 16 rows
                // in stripes of 8 leave 63 - 56 = 7 strips and 104 rows.
                rect = new Int32Rect(0, 0, width, lastStripeHeight);
                int stripIndex = (numStripes - 1) * stripsPerStripe;
                int lastNumStrips = numberOfStrips - stripIndex;
                ReadStripe(this.tiff, lastNumStrips, stripsData, rect, pointer, stripIndex);
                // Set before the last part is yielded, so this reader ends at 1.
                this.Progress = 1;
                if (this.tiff.PixelFormat() != this.PixelFormat)
                {
                    BitmapSource partSource = BitmapSource.Create(width, lastStripeHeight, 96, 96, this.tiff.PixelFormat(), null, pointer, lastNumStrips * this.tiff.StripSize(), this.tiff.Stride());
                    var convertedData = new FormatConvertedBitmap(partSource, this.PixelFormat, null, 0);
                    // Only the last stripe's rows are copied, sized by lastStripeHeight times the
                    // conversion stride.
                    convertedData.CopyPixels(Int32Rect.Empty, correctPointer, lastStripeHeight * correctDataStride, correctDataStride);
                    yield return new ImageFileHelper.ImagePart(
                        new System.Drawing.Rectangle(0, stripIndex * rowsPerStrip, width, lastStripeHeight),
                        new ImageBuffer(correctPointer, correctDataStride, lastStripeHeight, width, this.PixelFormat));
                }
                else
                {
                    yield return new ImageFileHelper.ImagePart(
                        new System.Drawing.Rectangle(0, stripIndex * rowsPerStrip, width, lastStripeHeight),
                        new ImageBuffer(pointer, this.tiff.Stride(), lastStripeHeight, width, this.tiff.PixelFormat()));
                }
            }
            finally
            {
                pinnedArray.Free();
                if (correctData != null)
                {
                    pinnedCorrectArray.Free();
                }
            }
        }

        /// <summary>
        /// Reads stripsPerStripe consecutive strips, starting at startStripIndex, back to back into
        /// stripsData, then for Bgra32 and Bgr24 swaps red and blue over the rows read.
        /// </summary>
        private static void ReadStripe(Tiff tiff, int stripsPerStripe, byte[] stripsData, Int32Rect destRect, IntPtr pointer, int startStripIndex)
        {
            int dataOffset = 0;
            for (int in_block = 0; in_block < stripsPerStripe; in_block++)
            {
                int read_result = tiff.ReadStrip(startStripIndex + in_block, stripsData, dataOffset);
                // The offset moves on by each read's result, so the next strip is placed right
                // after the data of the previous one.
                dataOffset += read_result;
            }

            if (tiff.PixelFormat() == PixelFormats.Bgra32 || tiff.PixelFormat() == PixelFormats.Bgr24)
            {
                int stride = tiff.Stride();
                // Rows to swap are the strips' rows, capped by the number of whole strides that
                // fit in the buffer, or 0 for a non-positive stride. With 16 rows per strip and a
                // buffer holding 128 strides, 7 strips swap 112 rows and 8 strips swap 128.
                long rows = stride > 0 ? Math.Min((long)stripsPerStripe * tiff.RowsPerStrip(), stripsData.Length / stride) : 0;
                if (rows < 0)
                {
                    rows = 0;
                }

                ImageFileHelper.SwapBlueRedChannels(pointer, stride, (int)rows, tiff.PixelFormat().BitsPerPixel / 8);
            }
        }

        /// <summary>
        /// Exchanges the first and third byte of every whole pixel, in place, for height rows of
        /// stride bytes each; bytes at the end of a row that are too few for one pixel are left
        /// alone. With stride 10 and 3-byte pixels, pixels start at 0, 3 and 6, and byte 9 is
        /// untouched. The caller must keep height * stride bytes valid at pointer.
        /// </summary>
        private static unsafe void SwapBlueRedChannels(IntPtr pointer, int stride, int height, int pixelSize)
        {
            byte* currentRow = (byte*)pointer.ToPointer();
            for (int row = 0; row < height; row++)
            {
                byte* current = currentRow;
                for (int column = 0; column + pixelSize <= stride; column += pixelSize)
                {
                    byte swp = current[2];
                    current[2] = *current;
                    *current = swp;
                    current += pixelSize;
                }

                currentRow += stride;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1119:StatementMustNotUseUnnecessaryParenthesis", Justification = "Reviewed.")]
        private static unsafe void ConvertRGBToGrayscale(IntPtr inputData, IntPtr outputData, int inputStride, int outputStride, int height, int numComponents, int inputComponentSize, int outputPixelSize, out Color outColor, out byte outMaxComponentValue)
        {
            outColor = Colors.Black;
            ushort maxComponent = 0;
            byte* inputLine = (byte*)inputData.ToPointer();
            byte* outputLine = (byte*)outputData.ToPointer();
            for (int row = 0; row < height; row++)
            {
                byte* inputCurrent = inputLine;
                byte* outputCurrent = outputLine;
                // Each step moves one whole pixel of numComponents components; only the first
                // three are read, and any further ones are skipped.
                for (int column = 0; column < inputStride; column += inputComponentSize * numComponents)
                {
                    // 8-bit components (10, 200, 30) give 200; 16-bit components (1000, 50000,
                    // 300) give 50000, written as 50000 / 256 = 195 in an 8-bit output.
                    ushort max = inputComponentSize == 1 ? Math.Max(Math.Max(*inputCurrent, *(inputCurrent + 1)), *(inputCurrent + 2)) : (ushort)Math.Max(Math.Max(*(ushort*)inputCurrent, *((ushort*)inputCurrent + 1)), *((ushort*)inputCurrent + 2));
                    // The first pixel to reach a new maximum keeps the color, because the
                    // comparison is strict.
                    if (max > maxComponent)
                    {
                        maxComponent = max;
                        // For 16-bit input the color takes bytes 1, 3 and 5, the high byte of each
                        // little-endian component.
                        outColor = inputComponentSize == 1 ? Color.FromRgb(*inputCurrent, *(inputCurrent + 1), *(inputCurrent + 2)) : Color.FromRgb(*(inputCurrent + 1), *(inputCurrent + 3), *(inputCurrent + 5));
                    }

                    if (outputPixelSize == 1)
                    {
                        if (inputComponentSize == 1)
                        {
                            *outputCurrent = (byte)max;
                        }
                        else
                        {
                            *outputCurrent = (byte)(max / 256);
                        }
                    }
                    else
                    {
                        *(ushort*)outputCurrent = max;
                    }

                    inputCurrent += inputComponentSize * numComponents;
                    outputCurrent += outputPixelSize;
                }

                inputLine += inputStride;
                outputLine += outputStride;
            }

            // Scaled the same way as the color, so for 16-bit input a maximum of 50000 gives 195,
            // matching its high byte 0xC3.
            if (inputComponentSize == 1)
            {
                outMaxComponentValue = (byte)maxComponent;
            }
            else
            {
                outMaxComponentValue = (byte)(maxComponent / 256);
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1119:StatementMustNotUseUnnecessaryParenthesis", Justification = "Reviewed.")]
        private static unsafe void ConvertColorChannelToGrayscale(IntPtr inputData, IntPtr outputData, int inputStride, int outputStride, int height, int numComponents, int inputComponentSize, int convertedComponent, int outputPixelSize, out ushort outMaxComponentValue)
        {
            ushort maxComponent = 0;
            byte* inputLine = (byte*)inputData.ToPointer();
            byte* outputLine = (byte*)outputData.ToPointer();
            for (int row = 0; row < height; row++)
            {
                // The first value of each row sits convertedComponent components in; for 3
                // components of 2 bytes, component 1 starts at byte 2 and the next pixel is 6
                // bytes on.
                byte* inputCurrent = inputLine + (convertedComponent * inputComponentSize);
                byte* outputCurrent = outputLine;
                for (int column = 0; column < inputStride; column += inputComponentSize * numComponents)
                {
                    ushort currentValue;
                    if (inputComponentSize == 1)
                    {
                        currentValue = *inputCurrent;
                    }
                    else
                    {
                        currentValue = *(ushort*)inputCurrent;
                    }

                    if (currentValue > maxComponent)
                    {
                        maxComponent = currentValue;
                    }

                    if (outputPixelSize == 1)
                    {
                        if (inputComponentSize == 1)
                        {
                            *outputCurrent = (byte)currentValue;
                        }
                        else
                        {
                            *outputCurrent = (byte)(currentValue / 256);
                        }
                    }
                    else
                    {
                        *(ushort*)outputCurrent = currentValue;
                    }

                    inputCurrent += inputComponentSize * numComponents;
                    outputCurrent += outputPixelSize;
                }

                inputLine += inputStride;
                outputLine += outputStride;
            }

            outMaxComponentValue = maxComponent;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1119:StatementMustNotUseUnnecessaryParenthesis", Justification = "Reviewed.")]
        private IEnumerable<ImageFileHelper.ImagePart> GetTiffTiles()
        {
            int width = this.tiff.Width();
            int height = this.tiff.Height();
            int tileWidth = this.tiff.TileWidth();
            int tileHeight = this.tiff.TileHeight();

            PixelFormat pixelFormat = this.tiff.PixelFormat();

            int tileSize = this.tiff.TileSize();
            byte[] buffer = new byte[tileSize];
            GCHandle pinnedArray = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            byte[] correctData = null;
            int correctDataStride = 0;
            int correctDataSize = 0;
            GCHandle pinnedCorrectArray = new GCHandle();
            if (this.tiff.PixelFormat() != this.PixelFormat)
            {
                correctDataStride = ImageUtilities.GetStride(tileWidth, this.PixelFormat);
                correctDataSize = tileHeight * correctDataStride;
                correctData = new byte[correctDataSize];
                pinnedCorrectArray = GCHandle.Alloc(correctData, GCHandleType.Pinned);
            }

            try
            {
                IntPtr pointer = pinnedArray.AddrOfPinnedObject();
                IntPtr correctPointer = IntPtr.Zero;
                if (correctData != null)
                {
                    correctPointer = pinnedCorrectArray.AddrOfPinnedObject();
                }

                int columns = this.tiff.TileColumns();
                int rows = this.tiff.TileRows();
                Int32Rect rect = new Int32Rect(0, 0, tileWidth, tileHeight);
                int tileStride = this.tiff.TileRowSize();
                for (int row = 0; row < rows; row++)
                {
                    // Width is reset on every tile row because the last column narrows it. Height
                    // only shrinks on the last tile row, so it needs no reset.
                    rect.Width = tileWidth;
                    int y = row * tileHeight;
                    if (y + tileHeight > height)
                    {
                        int h = height - y;
                        rect.Height = h;
                    }

                    for (int column = 0; column < columns; column++)
                    {
                        int x = column * tileWidth;
                        // The tile is addressed by the pixel position of its top-left corner, with
                        // depth and sample 0; a result of -1 is reported as an IOException naming
                        // the tile.
                        if (this.tiff.ReadTile(buffer, 0, x, y, 0, 0) == -1)
                        {
                            throw new System.IO.IOException(string.Format("Error reading tile {0},{1}", row, column));
                        }

                        if (pixelFormat == PixelFormats.Bgra32 || pixelFormat == PixelFormats.Bgr24)
                        {
                            // The swap covers the tile's full stride but only the rows inside the
                            // image, capped by the rows the buffer holds.
                            int swapRows = tileStride > 0 ? Math.Min(rect.Height, buffer.Length / tileStride) : 0;
                            ImageFileHelper.SwapBlueRedChannels(pointer, tileStride, swapRows, pixelFormat.BitsPerPixel / 8);
                        }

                        // Narrowed after the swap, so only the yielded part is clipped and the
                        // swap still covers the whole tile row.
                        if (x + tileWidth > width)
                        {
                            int w = width - x;
                            rect.Width = w;
                        }

                        // Progress counts tiles before the current one: tile row 1, column 2 of a
                        // 3 x 4 grid gives (1 * 4 + 2) / 12 = 0.5.
                        this.Progress = (double)(row * columns + column) / (rows * columns);

                        if (this.tiff.PixelFormat() != this.PixelFormat)
                        {
                            // The whole tile is converted with the tile stride; the part then
                            // covers only the clipped width and height of the converted buffer.
                            BitmapSource partSource = BitmapSource.Create(tileWidth, tileHeight, 96, 96, this.tiff.PixelFormat(), null, pointer, tileSize, tileStride);
                            var convertedData = new FormatConvertedBitmap(partSource, this.PixelFormat, null, 0);
                            convertedData.CopyPixels(Int32Rect.Empty, correctPointer, correctDataSize, correctDataStride);
                            yield return new ImageFileHelper.ImagePart(
                                new System.Drawing.Rectangle(x, y, rect.Width, rect.Height),
                                new ImageBuffer(correctPointer, correctDataStride, rect.Height, rect.Width, this.PixelFormat));
                        }
                        else
                        {
                            yield return new ImageFileHelper.ImagePart(
                                new System.Drawing.Rectangle(x, y, rect.Width, rect.Height),
                                new ImageBuffer(pointer, tileStride, rect.Height, rect.Width, this.tiff.PixelFormat()));
                        }
                    }
                }
            }
            finally
            {
                pinnedArray.Free();
                if (correctData != null)
                {
                    pinnedCorrectArray.Free();
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1119:StatementMustNotUseUnnecessaryParenthesis", Justification = "Reviewed.")]
        private IEnumerable<ImageFileHelper.ImagePart> GetBioTiles()
        {
            // Reads the current series, plane, time frame and channel from bioformats in tiles
            // sized to fit the reader's import buffer, converting each tile to PixelFormat when
            // needed. After the last tile it may set the current channel's color from pixel data.
            ReaderImageInformation imageInfo = this.bioFormatReader.GetImageInformation(this.CurrentSeries);
            int width = (int)imageInfo.DimensionXYZ[0];
            int height = (int)imageInfo.DimensionXYZ[1];
            const int MinWidth = 1024;
            const int MinHeight = 1024;
            // Bytes of one 1024 x 1024 tile at PixelTypeSize * ColorChannels bytes per pixel, the
            // fallback tile used when a reader-suggested tile does not fit the buffer.
            long minbufferSize = (long)MinHeight * ImageUtilities.GetStride(MinWidth, imageInfo.PixelTypeSize * imageInfo.ColorChannels);
            int optimalTileWidth;
            int optimalTileHeight;
            // Without a tile size suggested by the reader, the whole image is treated as one
            // suggested tile.
            if (imageInfo.OptimalTileWidth.HasValue && imageInfo.OptimalTileHeight.HasValue)
            {
                optimalTileWidth = imageInfo.OptimalTileWidth.Value;
                optimalTileHeight = imageInfo.OptimalTileHeight.Value;
            }
            else
            {
                optimalTileWidth = width;
                optimalTileHeight = height;
            }

            long optimalTileSize = (long)optimalTileHeight * ImageUtilities.GetStride(optimalTileWidth, imageInfo.PixelTypeSize * imageInfo.ColorChannels);
            // Buffer size in bytes from the reader's setting in megabytes; the divisions below
            // count how many tiles of each kind fit in it.
            long bufferSize = this.bioFormatReader.ImportBufferSizeMB * 1024 * 1024;
            var maxMinSizedTiles = (int)(bufferSize / minbufferSize);
            var maxOptimalSizedTiles = (int)(bufferSize / optimalTileSize);
            int desiredTileWidth;
            int desiredTileHeight;
            int maxTiles;

            // The suggested tile is used when at least one fits the buffer; otherwise 1024 x 1024
            // tiles are used, and at least one is read even when none fits.
            if (maxOptimalSizedTiles > 0)
            {
                desiredTileWidth = optimalTileWidth;
                desiredTileHeight = optimalTileHeight;
                maxTiles = maxOptimalSizedTiles;
            }
            else
            {
                 desiredTileWidth = MinWidth;
                 desiredTileHeight = MinHeight;
                 maxTiles = Math.Max(1, maxMinSizedTiles);
            }

            // Tiles are merged into larger ones: an image of 5000 x 3000 with 1024 x 1024 tiles
            // and room for 6 gives widthCount 5 and heightCount 3, so columnsInTile is 5 and
            // rowsInTile is min(6 / 5, 3) = 1. The read tile is then 5120 x 1024.
            var widthCount = (width + desiredTileWidth - 1) / desiredTileWidth;
            var heightCount = (height + desiredTileHeight - 1) / desiredTileHeight;
            int columnsInTile = Math.Min(maxTiles, widthCount);
            int rowsInTile = Math.Min(maxTiles / (columnsInTile), heightCount);
            int tileWidth = columnsInTile * desiredTileWidth;
            int tileHeight = rowsInTile * desiredTileHeight;
            int tileStride = ImageUtilities.GetStride(tileWidth, imageInfo.PixelTypeSize * imageInfo.ColorChannels);
            int tileSize = tileHeight * tileStride;
            // One tile in the file format, reused for every tile of the enumeration.
            byte[] buffer = new byte[tileSize];
            int correctTileSize = 0;
            GCHandle pinnedInputArray = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            GCHandle pinnedConvertedArray;
            IntPtr convertedPointer;
            bool convert;
            // Conversion is needed when InspectChannelsAndPixelType chose a grayscale or fallback
            // format that differs from the reader's format.
            if (imageInfo.PixelFormat != this.PixelFormat)
            {
                int correctTileStride = ImageUtilities.GetStride(tileWidth, this.PixelFormat);
                correctTileSize = tileHeight * correctTileStride;
                byte[] correctBuffer = new byte[correctTileSize];
                pinnedConvertedArray = GCHandle.Alloc(correctBuffer, GCHandleType.Pinned);
                convertedPointer = pinnedConvertedArray.AddrOfPinnedObject();
                convert = true;
            }
            else
            {
                pinnedConvertedArray = new GCHandle();
                convertedPointer = IntPtr.Zero;
                convert = false;
            }

            try
            {
                IntPtr inputPointer = pinnedInputArray.AddrOfPinnedObject();
                // In the example, columns = (5000 + 5119) / 5120 = 1 and rows = (3000 + 1023) /
                // 1024 = 3, and the single column is clipped to 5000 pixels.
                int columns = (width + (tileWidth - 1)) / tileWidth;
                int rows = (height + (tileHeight - 1)) / tileHeight;
                Int32Rect rect = new Int32Rect(0, 0, tileWidth, tileHeight);
                Color mainColor = Colors.White;
                // Brightest color and its component are accumulated across all tiles, for the
                // channel color set after the loop.
                byte maxComponent = 0;
                for (int row = 0; row < rows; row++)
                {
                    rect.Width = tileWidth;
                    int y = row * tileHeight;
                    if (y + tileHeight > height)
                    {
                        int h = height - y;
                        rect.Height = h;
                    }

                    for (int column = 0; column < columns; column++)
                    {
                        int x = column * tileWidth;
                        if (x + tileWidth > width)
                        {
                            int w = width - x;
                            rect.Width = w;
                        }

                        int actualChannel;
                        if (this.splitColorChannels)
                        {
                            // With split components several logical channels share one file
                            // channel: channel 4 of 3-component data reads file channel 4 / 3 = 1.
                            actualChannel = this.CurrentChannel / imageInfo.ColorChannels;
                        }
                        else
                        {
                            actualChannel = this.CurrentChannel;
                        }

                        // Reads only the clipped rectangle of the selected series, plane, time
                        // frame and channel; a null result is reported as an IOException naming
                        // the tile.
                        if (this.bioFormatReader.ReadImageData(buffer, this.CurrentSeries, x, rect.Width, y, rect.Height, this.CurrentZPlane, this.CurrentTimeFrame, actualChannel) == null)
                        {
                            throw new System.IO.IOException(string.Format("Error reading tile {0},{1}", row, column));
                        }

                        // Input rows are taken as tightly packed, the clipped width times the
                        // bytes per pixel.
                        int inputStride = rect.Width * imageInfo.PixelTypeSize * imageInfo.ColorChannels;
                        ImageBuffer imageBuffer;
                        if (convert)
                        {
                            int outputStride = ImageUtilities.GetStride(rect.Width, this.PixelFormat.BitsPerPixel / 8);
                            if (this.convertToGrayscale)
                            {
                                byte tileMaxComponent;
                                Color tileMainColor;
                                // Merges the components to gray and keeps the brightest tile's
                                // color and maximum for the color derivation below.
                                ImageFileHelper.ConvertRGBToGrayscale(inputPointer, convertedPointer, inputStride, outputStride, rect.Height, imageInfo.ColorChannels, imageInfo.PixelTypeSize, this.PixelFormat.BitsPerPixel / 8, out tileMainColor, out tileMaxComponent);
                                if (tileMaxComponent > maxComponent)
                                {
                                    maxComponent = tileMaxComponent;
                                    mainColor = tileMainColor;
                                }
                            }
                            else if (this.splitColorChannels)
                            {
                                // The component inside the file channel: channel 4 of 3-component
                                // data extracts component 4 % 3 = 1.
                                int actualConvertedChannel = this.CurrentChannel % imageInfo.ColorChannels;
                                ushort tileMaxComponent;
                                ImageFileHelper.ConvertColorChannelToGrayscale(inputPointer, convertedPointer, inputStride, outputStride, rect.Height, imageInfo.ColorChannels, imageInfo.PixelTypeSize, actualConvertedChannel, this.PixelFormat.BitsPerPixel / 8, out tileMaxComponent);
                            }
                            else
                            {
                                if (imageInfo.PixelFormat == PixelFormats.Bgra32 || imageInfo.PixelFormat == PixelFormats.Bgr24)
                                {
                                    // The red and blue swap runs before the generic conversion, so
                                    // the converter sees the byte order of the WPF format.
                                    ImageFileHelper.SwapBlueRedChannels(inputPointer, inputStride, rect.Height, imageInfo.PixelTypeSize * imageInfo.ColorChannels);
                                }

                                BitmapSource partSource = BitmapSource.Create(rect.Width, rect.Height, 96, 96, imageInfo.PixelFormat, null, inputPointer, tileSize, inputStride);
                                var convertedData = new FormatConvertedBitmap(partSource, this.PixelFormat, null, 0);
                                convertedData.CopyPixels(Int32Rect.Empty, convertedPointer, correctTileSize, outputStride);
                            }

                            // Every conversion branch writes into the same pinned conversion
                            // buffer, which the next tile overwrites.
                            imageBuffer = new ImageBuffer(convertedPointer, outputStride, rect.Height, rect.Width, this.PixelFormat);
                        }
                        else
                        {
                            if (imageInfo.PixelFormat == PixelFormats.Bgra32 || imageInfo.PixelFormat == PixelFormats.Bgr24)
                            {
                                ImageFileHelper.SwapBlueRedChannels(inputPointer, inputStride, rect.Height, imageInfo.PixelTypeSize * imageInfo.ColorChannels);
                            }

                            // Without conversion the part is built over the pinned input buffer
                            // itself, which the next tile's read refills.
                            imageBuffer = new ImageBuffer(inputPointer, inputStride, rect.Height, rect.Width, imageInfo.PixelFormat);
                        }

                        this.Progress = (double)(row * columns + column) / (rows * columns);
                        yield return new ImageFileHelper.ImagePart(new System.Drawing.Rectangle(x, y, rect.Width, rect.Height), imageBuffer);
                    }
                }

                // Runs only after the last tile has been enumerated, when merging found a nonzero
                // maximum and the reader gave no colors. A gray brightest pixel keeps white;
                // otherwise its color is scaled so its largest component becomes 255, so (40, 100,
                // 20) with maximum 100 and factor 2.55 gives (102, 255, 51).
                if (maxComponent > 0 && !this.knownColors)
                {
                    if (mainColor.R == maxComponent && mainColor.G == maxComponent && mainColor.B == maxComponent)
                    {
                        this.ChannelColors[this.CurrentChannel] = Colors.White;
                    }
                    else
                    {
                        double mul = 255.0 / maxComponent;
                        this.ChannelColors[this.CurrentChannel] = Color.FromRgb(
                            (byte)Math.Min(255, mul * mainColor.R), 
                            (byte)Math.Min(255, mul * mainColor.G), 
                            (byte)Math.Min(255, mul * mainColor.B));
                    }
                }
            }
            finally
            {
                pinnedInputArray.Free();
                if (convert)
                {
                    pinnedConvertedArray.Free();
                }
            }
        }

        /// <summary>
        /// Reuses the cached buffer when format, width and height match the source and builds a new
        /// one otherwise. The returned buffer belongs to this helper and is released by Dispose.
        /// </summary>
        private ImageBuffer GetImageBuffer(BitmapSource bmpSource)
        {
            if (this.auxImageBuffer == null || this.auxImageBuffer.Format != bmpSource.Format || this.auxImageBuffer.Height != bmpSource.PixelHeight || this.auxImageBuffer.Width != bmpSource.PixelWidth)
            {
                this.auxImageBuffer = ImageBuffer.FromBitmapSource(bmpSource);
            }
            else
            {
                Int32Rect rect = new Int32Rect(0, 0, bmpSource.PixelWidth, bmpSource.PixelHeight);
                // Copies the source pixels into the cached buffer's memory using its own size and
                // stride.
                bmpSource.CopyPixels(rect, this.auxImageBuffer.Buffer, this.auxImageBuffer.Size, this.auxImageBuffer.Stride);
            }

            return this.auxImageBuffer;
        }

        /// <summary>
        /// Converts a value and unit text into a Length; a unit that TryParseUnit does not
        /// recognise is read as micrometers, so 2.5 with an unknown unit gives 2.5 micrometers.
        /// </summary>
        private Length GetLength(double value, string unit)
        {
            Length.LengthUnit lengthUnit;
            if (Length.TryParseUnit(unit, out lengthUnit))
            {
                return new Length(value, lengthUnit);
            }
            else
            {
                return Length.FromMicrometers(value);
            }
        }

        #endregion

        #region Private Static Methods

        private static bool HasUnicodeCharacters(string path)
        {
            // True when any character has a code of 128 or above, that is, lies outside ASCII.
            return path.Any((char c) => { return (int)c >= 128; });
        }

        #endregion

        #region Implementation of IDisposable

        /// <summary>
        /// Disposes unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Releases the libtiff handle, bioformats reader and cached buffer, then removes this
            // object from finalization because there is nothing left for the finalizer to do.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~ImageFileHelper()
        {
            // Calls Dispose with false, which releases nothing, since the objects referenced here
            // may already have been finalized.
            this.Dispose(false);
        }

        /// <summary>
        /// Give the opportunity to do the dispose.
        /// </summary>
        /// <param name="disposing">Dispose from destructor.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose call releases the libtiff handle, the bioformats reader and
            // the cached whole-image buffer; each field is set to null so a second call skips it.
            if (disposing)
            {
                if (this.tiff != null)
                {
                    tiff.Dispose();
                    this.tiff = null;
                }

                if (this.bioFormatReader != null)
                {
                    bioFormatReader.Dispose();
                    this.bioFormatReader = null;
                }

                if (this.auxImageBuffer != null)
                {
                    this.auxImageBuffer.Dispose();
                    this.auxImageBuffer = null;
                }
            }
        }
        #endregion
    }
}
