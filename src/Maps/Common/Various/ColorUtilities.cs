/*
 * Converts colors between RGB and HSL with components in 0 to 1, scales a color's brightness with
 * clamping, and picks black or white text for a background by its weighted luminance. It also
 * converts between the WPF and System.Drawing Color types.
 */
using Maps.Common.Types;
using System;
using System.Windows.Media;
using WDrawi = System.Drawing;
using Decimal = Maps.Common.Types.Decimal;

namespace Maps.Common.Various
{
    public static class ColorUtilities
    {
        public static HSL Rgb2Hsl(RGB c)
        {
            var res = new HSL();
            // Components are expected in 0 to 1. They are scaled to 0 to 255 and truncated (0.5
            // becomes 127), and FromArgb throws for anything outside 0 to 255.
            var d = WDrawi.Color.FromArgb((int)(c.R * 255), (int)(c.G * 255), (int)(c.B * 255));

            // GetHue returns degrees from 0 to 360, so dividing by 360 brings hue into the same 0
            // to 1 range as saturation and lightness.
            res.H = d.GetHue() / 360f;
            res.S = d.GetSaturation();
            res.L = d.GetBrightness();
            return res;
        }

        public static RGB Hsl2Rgb(HSL hsl)
        {
            var res = new RGB();

            // Zero saturation is a gray, so all three channels equal the lightness.
            if (Decimal.FloatEqualsWithDelta(hsl.S, 0))
            {
                res.G = res.B = res.R = hsl.L;
            }
            else
            {
                // Worked case: H = 0, S = 1, L = 0.5 gives q = 1 and p = 0. R (t = 1/3) takes q =
                // 1, G (t = 0) takes p = 0, and B wraps to about 2/3 and comes out near 0, giving
                // pure red.
                float q = hsl.L < 0.5 ? hsl.L * (1 + hsl.S) : (hsl.L + hsl.S) - (hsl.L * hsl.S);
                float p = 2 * hsl.L - q;
                res.R = hue2rgb(p, q, (hsl.H + (1f / 3f)));
                res.G = hue2rgb(p, q, hsl.H);
                res.B = hue2rgb(p, q, (hsl.H - (1f / 3f)));
            }

            return res;
        }

        /// <summary>
        /// t is wrapped into 0 to 1 once, which covers the plus or minus 1/3 offsets from Hsl2Rgb.
        /// It is then mapped piecewise: rising from p to q, flat at q, falling back, then flat at
        /// p.
        /// </summary>
        private static float hue2rgb(float p, float q, float t)
        {

            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0f / 6.0f) return p + (q - p) * 6 * t;
            if (t < 0.5) return q;
            if (t < 2.0f / 3.0f) return p + (q - p) * ((2.0f / 3.0f) - t) * 6;
            return p;
        }

        /// <summary>
        /// Alpha is kept, and a multiplier within delta of 1 returns the color as is. For example,
        /// (200, 100, 50) times 0.5 gives (100, 50, 25), and times 2 gives (255, 200, 100) after
        /// clamping.
        /// </summary>
        public static Color Multiply(Color color, float multiplier)
        {
            var res = color;

            if (Decimal.FloatEqualsWithDelta(multiplier, 1.0f))
            {
                return res;
            }
            else if (color == Colors.White)
            {
                var intensity = normalize(0xff * multiplier);
                res.R = intensity;
                res.G = intensity;
                res.B = intensity;
                return res;
            }
            else
            {
                res.R = normalize(color.R * multiplier);
                res.G = normalize(color.G * multiplier);
                res.B = normalize(color.B * multiplier);
                return res;
            }
        }

        private static byte normalize(float color)
        {
            // The value is clamped to 0 to 255, then the cast drops any fraction, so 127.9 becomes
            // 127.
            return color > 255 ? (byte)255 : (color < 0 ? (byte)0 : (byte)color);
        }

        /// <summary>
        /// Mid gray (128, 128, 128) has a luminescence near 0.22 and gets white text, while yellow
        /// (255, 255, 0) reaches about 0.93 and gets black.
        /// </summary>
        public static Color DetermineTextColor(Color bgColor)
        {
            if (GetLuminescence(bgColor.R, bgColor.G, bgColor.B) > 0.5)
                return Colors.Black;
            return Colors.White;
        }

        public static WDrawi.Color DetermineTextColor(WDrawi.Color bgColor)
        {
            if (GetLuminescence(bgColor.R, bgColor.G, bgColor.B) > 0.5)
                return WDrawi.Color.Black;
            return WDrawi.Color.White;
        }

        // Utility extension methods
        public static Color ToMediaColor(this WDrawi.Color color)
        {
            return Color.FromArgb(color.A, color.R, color.G, color.B);
        }
        public static WDrawi.Color ToDrawingColor(this Color color)
        {
            return WDrawi.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        // Private Members
        private static double GetLuminescence(byte r, byte g, byte b)
        {
            return 0.2126 * Math.Pow(r / 255.0, 2.2) +
                    0.7152 * Math.Pow(g / 255.0, 2.2) +
                    0.0722 * Math.Pow(b / 255.0, 2.2);
        }
    }

    /// <summary>
    /// Holds hue, saturation and lightness in 0 to 1. The property setters clamp, but the
    /// three-argument constructor stores values as given.
    /// </summary>
    public class HSL
    {
        private float h, s, l;

        public HSL()
        {
            this.h = this.s = this.l = 0;
        }

        public HSL(float h, float s, float l)
        {
            this.h = h;
            this.s = s;
            this.l = l;
        }

        private float normalized(float number)
        {
            return number > 1f ? 1f : (number < 0f ? 0f : number);
        }

        public float H
        {
            get { return h; }
            set { h = normalized(value); }
        }
        public float S
        {
            get { return s; }
            set { s = normalized(value); }
        }
        public float L
        {
            get { return l; }
            set { l = normalized(value); }
        }
    }
}
