/*
 * Holds a colour as three float channels meant to stay in 0..1. It can be built empty, from
 * explicit floats, or by unpacking the low 24 bits of a packed pixel for one of three WPF pixel
 * formats. The R, G and B setters clamp through Normalized, while every constructor writes the
 * backing fields directly.
 */
using System;
using System.Windows.Media;

namespace Maps.Common
{
    /// <summary>
    /// Represents RGB channels as float values between 0.0 and 1.0 (incl. limits).
    /// </summary>
    public class RGB
    {
        public RGB()
        {
            _R = _G = _B = 0f;
        }

        /// <summary>
        /// Values are stored exactly as given, without clamping.
        /// </summary>
        public RGB(float r, float g, float b)
        {
            _R = r;
            _G = g;
            _B = b;
        }

        /// <summary>
        /// Each channel is one byte of pixel scaled by 1/255, so the results always land in 0..1.
        /// For pixel 0x00FF8000, Bgr24 and Bgra32 give R=1, G≈0.502 and B=0, while Rgb24 reads the
        /// bytes the other way round and gives B=1, G≈0.502 and R=0. The top byte is ignored, and
        /// any other format throws NotSupportedException.
        /// </summary>
        public RGB(uint pixel, PixelFormat pixelFormat)
        {
            if (pixelFormat == PixelFormats.Bgr24)
            {
                _R = (float)((pixel >> 16) & 0xff) / 255f;
                _G = (float)((pixel >> 8) & 0xff) / 255f;
                _B = (float)(pixel & 0xff) / 255f;
            }
            else if (pixelFormat == PixelFormats.Bgra32)
            {
                _R = (float)((pixel >> 16) & 0xff) / 255f;
                _G = (float)((pixel >> 8) & 0xff) / 255f;
                _B = (float)(pixel & 0xff) / 255f;
            }
            else if (pixelFormat == PixelFormats.Rgb24)
            {
                _B = (float)((pixel >> 16) & 0xff) / 255f;
                _G = (float)((pixel >> 8) & 0xff) / 255f;
                _R = (float)(pixel & 0xff) / 255f;
            }
            else
            {
                throw new NotSupportedException(string.Format("PixelFormat {0} is not supported.", pixelFormat));
            }
        }

        /// <summary>
        /// Clamps to 0..1, so 1.5 becomes 1.0 and -0.2 becomes 0.0; NaN fails both comparisons and
        /// is returned unchanged.
        /// </summary>
        private float Normalized(float number)
        {
            if (number > 1.0f)
            {
                return 1.0f;
            }
            if (number < 0.0f)
            {
                return 0.0f;
            }
            return number;
        }

        private float _R;
        public float R
        {
            get { return _R; }
            set { _R = Normalized(value); }
        }

        private float _G;
        public float G
        {
            get { return _G; }
            set { _G = Normalized(value); }
        }

        private float _B;
        public float B
        {
            get { return _B; }
            set { _B = Normalized(value); }
        }
    }
}
