/*
 * Colours a single-channel 8- or 16-bit image on the CPU into a premultiplied BGRA buffer. Setting
 * Source copies the bitmap's pixels and records its bit depth. Run builds a table with one
 * finished BGRA entry for every possible intensity, applying range, inversion, gamma, an optional
 * colour table, per-range colour maps, opacity and the saturation and zero cases. It then maps
 * each source pixel through that table into targetPixels. The constructor's width and height size
 * both buffers, and results are read through OutputPixels or GetOutputBitmapSource after Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Maps.Plugins.Interfaces;
using System.Windows.Media.Imaging;
using Maps.Common.Various;

namespace Maps.Common.Shaders
{
    public class ChannelCorrelationShader2
    {
        #region Fields

        private const double WPF_DPI_X = 96.0;
        private const double WPF_DPI_Y = 96.0;
        private bool bit16;
        private int sourceStride;
        private byte[] sourceBytePixels;
        private ushort[] sourceUshortPixels;
        private BitmapSource source;
        private bool isInverted;
        private bool zeroIsTransparent;
        private double maxPixelValue = 255;
        private double opacity = 1.0;
        private Color mainColor = Colors.White;
        int width;
        int height;
        int outputStride;
        byte[] targetPixels;
        double dpiX;
        double dpiY;
        private byte[] finalLut;
        #endregion

        #region Constructor

        public ChannelCorrelationShader2(int width, int height, double dpiX, double dpiY)
        {
            IsAdditive = false;
            this.width = width;
            this.height = height;
            this.dpiX = dpiX;
            this.dpiY = dpiY;
            // Pbgra32 uses four bytes per pixel with no padding, so width 100 gives a stride of
            // (100*32+7)/8 = 400 bytes.
            outputStride = (width * PixelFormats.Pbgra32.BitsPerPixel + 7) / 8;
            targetPixels = new byte[height * outputStride];
        }

        #endregion

        #region Public Methods

        public unsafe void Run()
        {
            // This counts bytes, not pixels. The loop below steps by 4 and divides by 4 to get the
            // source pixel index.
            int pixelCount = this.targetPixels.Length;
            bool isAdditive = this.IsAdditive;
            bool saturationWarningEnabled = SaturationWarningEnabled;
            Color saturationColor = SaturationColor;
            ushort value;
            double valueFloat;
            double pixelRange;
            double pixelMin = this.PixelMin;
            double pixelMax = this.PixelMax;
            double gamma = this.Gamma;
            byte Ro, Bo, Go, Ao;

            byte Ra = MainColor.A;
            byte R = MainColor.R;
            byte B = MainColor.B;
            byte G = MainColor.G;
            byte A = 1;
            byte Rc = 0;
            byte Gc = 0;
            byte Bc = 0;
            bool isSolid = false;
            bool colormap = this.UseLUT;
            // (32+7)/8 = 4 bytes per pixel.
            int bytesPerPixel = (PixelFormats.Pbgra32.BitsPerPixel + 7) / 8;
            // The table has one entry per representable intensity, so any source value indexes it
            // without a range check.
            int tSize = bit16 ? 65536 : 256;
            // The unmanaged buffer holds 4 bytes per entry and is freed at the end of Run.
            IntPtr ptrLUT = System.Runtime.InteropServices.Marshal.AllocHGlobal(bytesPerPixel * tSize);
            byte* beginLUT = (byte*)(ptrLUT.ToPointer());

            for (int i = 0; i < tSize; i++)
            {
                // Normalises the table index to 0..1 against the source's maximum. In 8-bit data,
                // 255 gives 1.0 and 51 gives 0.2, and PixelMin and PixelMax are compared on this
                // scale.
                valueFloat = (double)i / maxPixelValue;
                A = Ra;
                Rc = R;
                Bc = B;
                Gc = G;
                isSolid = false;

                // Only the top intensity reaches 1.0. With the warning on, that single entry gets
                // SaturationColor, unscaled by range or opacity.
                if (saturationWarningEnabled && valueFloat >= 1)
                {
                    A = saturationColor.A;
                    Rc = saturationColor.R;
                    Gc = saturationColor.G;
                    Bc = saturationColor.B;
                }
                else if (zeroIsTransparent && valueFloat <= 0)
                {
                    A = 0;
                    Bc = Gc = Rc = 0;
                }
                else
                {
                    // Stretches PixelMin..PixelMax to 0..1, so PixelMin 0.2, PixelMax 0.6 and
                    // valueFloat 0.4 give 0.5. When PixelMin equals PixelMax, a value equal to
                    // them gives 0/0 = NaN, which is set to 0. Any other value gives an infinity
                    // that the clamps send to 0 or 1.
                    pixelRange = (valueFloat - pixelMin) / (pixelMax - pixelMin);

                    if (pixelRange < 0 || double.IsNaN(pixelRange))
                    {
                        pixelRange = 0;
                    }
                    else if (pixelRange > 1)
                    {
                        pixelRange = 1;
                    }

                    if (isInverted)
                    {
                        pixelRange = 1.0 - pixelRange;
                    }

                    // Gamma is applied after clamping and inversion, so 0.5 with gamma 2 becomes
                    // 0.25.
                    if (gamma != 1.0)
                    {
                        pixelRange = Math.Pow(pixelRange, gamma);
                    }

                    if (colormap)
                    {
                        // The table index is truncated, so a 256-entry table at pixelRange 0.5
                        // reads entry (int)(255*0.5) = 127.
                        var c2 = this.LUT.Table[((int)((this.LUT.Length - 1) * pixelRange))];
                        Rc = c2.R;
                        Bc = c2.B;
                        Gc = c2.G;
                        A = c2.A;
                        pixelRange = 1;
                        // The colour's brightest channel is stretched to 255, and pixelRange
                        // becomes that channel's level, so the later multiply restores the table
                        // colour. For example, (100, 50, 0) becomes (255, 127, 0) with pixelRange
                        // 100/255, and the multiply gives back (100, 50, 0). A black entry gets
                        // scale 0 and stays black.
                        byte max = (byte)Math.Max(Rc, Math.Max(Gc, Bc));
                        if (max < 255)
                        {
                            float scaleFactor;
                            if (max == 0)
                            {
                                scaleFactor = 0;
                            }
                            else
                            {
                                scaleFactor = 255f / max;
                            }
                            Rc = (byte)Math.Min(Rc * scaleFactor, 255);
                            Gc = (byte)Math.Min(Gc * scaleFactor, 255);
                            Bc = (byte)Math.Min(Bc * scaleFactor, 255);
                            pixelRange = max / 255.0;
                        }
                    }


                    // Colour maps are matched against the raw intensity i, not the normalised
                    // value, with inclusive bounds. The first match in list order wins and
                    // overrides any table colour.
                    foreach (ColorMap colorMap in this.ColorMaps)
                    {
                        if (i >= colorMap.UserMinPixelIntensity && i <= colorMap.UserMaxPixelIntensity)
                        {
                            Rc = colorMap.Color.R;
                            Bc = colorMap.Color.B;
                            Gc = colorMap.Color.G;
                            A = colorMap.Color.A;
                            isSolid = colorMap.IsSolid;
                            break;
                        }
                    }

                    // A solid colour-map entry keeps its colour and alpha exactly as given,
                    // skipping range and opacity scaling.
                    if (!isSolid)
                    {
                        pixelRange *= opacity;
                        // Premultiplies each channel by pixelRange times opacity, rounding with
                        // +0.5, so 200 at 0.5 gives 100.
                        Bc = (byte)((double)Bc * pixelRange + 0.5);
                        Gc = (byte)((double)Gc * pixelRange + 0.5);
                        Rc = (byte)((double)Rc * pixelRange + 0.5);

                        if (isAdditive)
                        {
                            // Alpha 0 with non-zero premultiplied colour makes the entry add onto
                            // whatever it is composited over instead of covering it.
                            A = 0;
                        }
                        else
                        {
                            // Opacity 0.5 gives alpha (byte)(127.5 + 0.5) = 128.
                            A = (byte)((double)255 * opacity + 0.5);
                        }
                    }
                }

                *(beginLUT) = Bc;
                *(beginLUT + 1) = Gc;
                *(beginLUT + 2) = Rc;
                *(beginLUT + 3) = A;
                beginLUT += bytesPerPixel;
            }

            beginLUT = ((byte*)(ptrLUT.ToPointer()));

            for (int sourcePixelsIndex = 0; sourcePixelsIndex < pixelCount; sourcePixelsIndex += 4)
            {
                // Get Values
                if (bit16)
                {
                    // Both source arrays hold one element per pixel with rows back to back: 8-bit
                    // stride equals the width, and the 16-bit rows are width ushorts each. So byte
                    // index / 4 is the source pixel index.
                    value = sourceUshortPixels[sourcePixelsIndex / 4];
                }
                else
                {
                    value = sourceBytePixels[sourcePixelsIndex / 4];
                }

                //PBGRA
                Bo = *(beginLUT + 4 * value);
                Go = *(beginLUT + 4 * value + 1);
                Ro = *(beginLUT + 4 * value + 2);
                Ao = *(beginLUT + 4 * value + 3);

                //PBGRA
                this.targetPixels[sourcePixelsIndex] = Bo;
                this.targetPixels[sourcePixelsIndex + 1] = Go;
                this.targetPixels[sourcePixelsIndex + 2] = Ro;
                this.targetPixels[sourcePixelsIndex + 3] = Ao;
            }

            System.Runtime.InteropServices.Marshal.FreeHGlobal(ptrLUT);
        }

        internal BitmapSource GetOutputBitmapSource()
        {
            #region WriteableBitmap
            Int32Rect rect = new Int32Rect(0, 0, width, height);
            // Pixel dimensions match the width×height rect that WritePixels writes; DPI is
            // passed through as metadata only.
            var outBmp = new WriteableBitmap(width, height, dpiX, dpiY, PixelFormats.Pbgra32, null);
            // Writes the whole buffer as it is, so the bitmap shows the state left by the last
            // Run.
            outBmp.WritePixels(rect, targetPixels, outputStride, 0);
            return outBmp;
            #endregion
        }

        #endregion

        #region Properties

        public BitmapSource Source
        {
            get
            {
                return this.source;
            }
            set
            {
                if (this.source != value)
                {
                    // Pixels are copied once per new Source instance, so assigning the same
                    // instance again does not re-read it.
                    this.source = value;
                    switch (this.Source.Format.BitsPerPixel)
                    {
                        case 8:
                            this.maxPixelValue = 255;
                            this.bit16 = false;
                            // Stride and buffer size come from the constructor's width and height,
                            // not the bitmap's, so CopyPixels needs the bitmap to fit them.
                            this.sourceStride = ((this.width * this.Source.Format.BitsPerPixel) + 7) / 8;
                            this.sourceBytePixels = new byte[this.height * this.sourceStride];
                            this.Source.CopyPixels(this.sourceBytePixels, this.sourceStride, 0);
                            break;

                        case 16:
                            this.maxPixelValue = 65535;
                            this.bit16 = true;
                            this.sourceStride = ((this.width * this.Source.Format.BitsPerPixel) + 7) / 8;
                            this.sourceUshortPixels = new ushort[this.height * this.sourceStride];
                            this.Source.CopyPixels(this.sourceUshortPixels, this.sourceStride, 0);
                            break;

                        default:
                            throw new NotSupportedException(string.Format("BitDepth {0} is not supported.", this.Source.Format.BitsPerPixel));
                    }
                }
            }
        }

        public double Opacity
        {
            get
            {
                return this.opacity;
            }
            set
            {
                if (this.opacity != value)
                {
                    this.opacity = value;
                }
            }
        }

        public Color SaturationColor { get; set; } = Colors.Yellow;

        public double PixelMax { get; set; } = 1.0;

        public double Gamma { get; set; } = 1.0;

        public System.Windows.Media.Color MainColor
        {
            get
            {
                return this.mainColor;
            }
            set
            {
                if (this.mainColor != value)
                {
                    this.mainColor = value;
                }
            }
        }

        public double PixelMin { get; set; }

        public bool IsInverted
        {
            get
            {
                return isInverted;
            }
            set
            {
                if (isInverted != value)
                {
                    isInverted = value;
                }
            }
        }

        public bool ZeroIsTransparent
        {
            get
            {
                return zeroIsTransparent;
            }
            set
            {
                if (zeroIsTransparent != value)
                {
                    zeroIsTransparent = value;
                }
            }
        }

        public bool SaturationWarningEnabled { get; set; }

        /// <summary>
        /// Read only during Run and in list order, so entries must be added before Run.
        /// </summary>
        public IList<ColorMap> ColorMaps { get; } = new List<ColorMap>();

        public bool IsAdditive { get; set; }

        public bool UseLUT { get; set; }

        public ILookupTable LUT { get; set; }

        /// <summary>
        /// Returns the live buffer rather than a copy, so the next Run overwrites what a caller
        /// holds.
        /// </summary>
        public byte[] OutputPixels
        {
            get
            {
                return targetPixels;
            }
        }

        #endregion
    }
}
