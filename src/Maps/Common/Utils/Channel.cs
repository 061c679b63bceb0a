/*
 * Binds a WPF Color to the "Color" attribute of an XML element, reading it once on construction
 * and writing the attribute back whenever the colour changes. A missing attribute is filled in
 * with black, so constructing a Channel can alter the element.
 */
namespace Maps.Common.Utils
{
    using System.Windows.Media;
    using System.Xml;

    public class Channel
    {
        private Color color;

        public Channel(XmlElement xmlChannel)
        {
            XmlChannel = xmlChannel;
            if (xmlChannel.HasAttribute("Color"))
            {
                color = String2Color(xmlChannel.GetAttribute("Color"));
            }
            else
            {
                color = Colors.Black;
                xmlChannel.SetAttribute("Color", Color2String(color));
            }
        }

        private string Color2String(Color color)
        {
            // Packs A, R, G and B into one integer written in decimal. In the default unchecked
            // arithmetic an opaque colour wraps negative: black is 255×2^24 = 4278190080, which is
            // stored as -16777216.
            return (((((color.A * 256) + color.R) * 256) + color.G) * 256 + color.B).ToString();
        }

        private Color String2Color(string str)
        {
            // Hex formatting of a negative int gives its two's-complement digits, so -16777216
            // becomes "#FF000000", which is black again.
            return (Color)ColorConverter.ConvertFromString("#" + (int.Parse(str)).ToString("X8"));
        }

        public Color Color
        {
            get { return color; }
            set
            {
                if (color != value)
                {
                    color = value;
                    XmlChannel.SetAttribute("Color", Color2String(color));
                }
            }
        }

        public XmlElement XmlChannel { get; }
    }
}
