/*
 * Defines named colour tints, each with an alpha derived from a transparency between 0 and 1 and
 * per-channel multipliers that keep only the enabled red, green and blue channels. Presets are
 * listed in AvailableColors, which FromString searches by exact, case-sensitive name. None is left
 * out of that list, so FromString("None") returns null.
 */
using System;

namespace Maps.Common.Utils
{
    public class TransparentColor
    {
        public static readonly TransparentColor None = 
            new TransparentColor("None", 1.0, red: true, green: true, blue: true);
        /// <summary>
        /// Inverted is the only preset with Invert set.
        /// </summary>
        public static readonly TransparentColor Inverted =
            new TransparentColor("Inverted", 0.5, red: true, green: true, blue: true)
            {
                Invert = true,
            };
        public static readonly TransparentColor Grayscale =
            new TransparentColor("Grayscale", 0.5, red: true, green: true, blue: true);
        public static readonly TransparentColor Red = 
            new TransparentColor("Red", 0.5, red: true, green: false, blue: false);
        public static readonly TransparentColor Green =
            new TransparentColor("Green", 0.5, red: false, green: true, blue: false);
        public static readonly TransparentColor Blue =
            new TransparentColor("Blue", 0.5, red: false, green: false, blue: true);
        public static readonly TransparentColor Cyan =
            new TransparentColor("Cyan", 0.5, red: false, green: true, blue: true);
        public static readonly TransparentColor Yellow =
            new TransparentColor("Yellow", 0.5, red: true, green: true, blue: false);
        public static readonly TransparentColor Purple =
            new TransparentColor("Purple", 0.5, red: true, green: false, blue: true);

        public static readonly TransparentColor[] AvailableColors = new []
        { 
            Grayscale, 
            Inverted, 
            Red, 
            Green, 
            Blue, 
            Yellow, 
            Cyan,
            Purple,
        };

        public string Name { get; private set; }
        public System.Drawing.Color Color { get; private set; }
        public bool Invert { get; private set; }
        /// <summary>
        /// These test the byte multipliers, so a transparency below 1/255 gives alpha 0 and reports
        /// the channel as absent.
        /// </summary>
        public bool HasRed { get { return RedMultiplierInt > 0; } }
        public bool HasGreen { get { return GreenMultiplierInt > 0; } }
        public bool HasBlue { get { return BlueMultiplierInt > 0; } }

        public double RedMultiplier { get; private set; }
        public double GreenMultiplier { get; private set; }
        public double BlueMultiplier { get; private set; }
        public byte Alpha { get { return Color.A; } }

        public byte RedMultiplierInt { get; private set; }
        public byte GreenMultiplierInt { get; private set; }
        public byte BlueMultiplierInt { get; private set; }

        /// <summary>
        /// Holds a value checked to lie within 0 to 1 inclusive; outside that range the setter
        /// throws ArgumentOutOfRangeException and leaves Color unchanged.
        /// </summary>
        private double transparancy = 1.0;
        public double Transparency 
        {
            get { return transparancy; }
            private set 
            {
                if (value < 0.0 || value > 1.0)
                    throw new ArgumentOutOfRangeException();

                transparancy = value;
                // Alpha is truncated, so 0.5 gives 127 and 1.0 gives 255, while the RGB part of
                // the current Color is kept.
                Color = System.Drawing.Color.FromArgb((byte)(transparancy * 255), Color);
            }
        }

        public TransparentColor(string name, double transparency, bool red, bool green, bool blue)
        {
            Name = name;
            // Color must hold the RGB before Transparency is set, because the setter rebuilds
            // Color from it.
            Color = System.Drawing.Color.FromArgb(0, red ? 255 : 0, green ? 255 : 0, blue ? 255 : 0);
            Transparency = transparency;

            // The multipliers reuse the validated field, so an enabled channel gets the
            // transparency and a disabled one gets 0; Red at 0.5 gives 0.5, 0, 0.
            RedMultiplier = red ? transparancy : 0;
            GreenMultiplier = green ? transparancy : 0;
            BlueMultiplier = blue ? transparancy : 0;

            byte alpha = Color.A;
            byte zero = 0x0;
            // The byte multipliers take the alpha instead, so Red gives 127, 0, 0.
            RedMultiplierInt = red ? alpha : zero;
            GreenMultiplierInt = green ? alpha : zero;
            BlueMultiplierInt = blue ? alpha : zero;
        }

        //  The bitmap output is a premultiplied one, but for graphic interfaces you get a Color object.
        // See: https://blogs.msdn.microsoft.com/scicomp/2008/05/05/how-to-interpret-the-color-structure/
        public System.Drawing.Color MakeTransparentPreMultiplied(System.Drawing.Color colorToMakeTransparent)
        {
            // Scaling each channel by its multiplier gives premultiplied output: Red applied to
            // (200,100,50) yields alpha 127 with RGB (100,0,0).
            return System.Drawing.Color.FromArgb(Color.A,
                (byte)(RedMultiplier * colorToMakeTransparent.R),
                (byte)(GreenMultiplier * colorToMakeTransparent.G),
                (byte)(BlueMultiplier * colorToMakeTransparent.B));
        }

        public override string ToString()
        {
            return Name;
        }

        public static TransparentColor FromString(string name)
        {
            // Returns null rather than throwing when no preset matches.
            foreach (TransparentColor color in AvailableColors)
            {
                if (color.Name.Equals(name))
                    return color;
            }

            return null;
        }
    }
}
