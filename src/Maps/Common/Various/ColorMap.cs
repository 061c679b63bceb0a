/*
 * Describes one color map entry (a color, a solid flag and a 16-bit intensity range) and reads and
 * writes it as child elements of an element that ChannelParameters creates for each map. Equality
 * compares all four properties.
 */
using System;
using System.Xml;
using System.Windows.Media;
using Maps.Common.Types;

namespace Maps.Common.Various
{
    public class ColorMap
    {
        public Color Color { get; set; }
        public bool IsSolid { get; set; }
        public UInt16 UserMinPixelIntensity { get; set; }
        public UInt16 UserMaxPixelIntensity { get; set; }

        /// <summary>
        /// Missing elements fall back to white, false and 0. The PixelMin and PixelMax elements
        /// feed UserMinPixelIntensity and UserMaxPixelIntensity.
        /// </summary>
        public void ReadFromXml(XmlDocument xmlDocument, XmlElement xmlElement)
        {
            XmlElement xcolor = xmlElement.SelectSingleNode("Color") as XmlElement;
            if (xcolor != null)
            {
                this.Color = new Color
                {
                    A = Byte.Parse(xcolor.GetAttribute("A")),
                    R = Byte.Parse(xcolor.GetAttribute("R")),
                    G = Byte.Parse(xcolor.GetAttribute("G")),
                    B = Byte.Parse(xcolor.GetAttribute("B"))
                };
            }
            else
            {
                this.Color = Colors.White;
            }
            XmlElement xisSolid = xmlElement.SelectSingleNode("IsSolid") as XmlElement;
            this.IsSolid = (xisSolid != null) && Boolean.Parse(xisSolid.InnerText);
            XmlElement xpminx = xmlElement.SelectSingleNode("PixelMin") as XmlElement;
            // The text is parsed as Int32 and then cast, so values outside 0 to 65535 are not
            // rejected here; under unchecked arithmetic, 65536 becomes 0 and -1 becomes 65535.
            this.UserMinPixelIntensity = (UInt16)((xpminx != null) ? Int32.Parse(xpminx.InnerText) : 0);
            XmlElement xpmax = xmlElement.SelectSingleNode("PixelMax") as XmlElement;
            this.UserMaxPixelIntensity = (UInt16)((xpmax != null) ? Int32.Parse(xpmax.InnerText) : 0);
        }
        /// <summary>
        /// This writes the same element names that ReadFromXml looks for. Intensities are written
        /// as plain integers, so they parse back through Int32.Parse.
        /// </summary>
        public void WriteToXml(XmlDocument xmlDocument, XmlElement xmlColorMap)
        {
            XmlElement xcolor = xmlDocument.CreateElement("Color");
            xcolor.SetAttribute("A", this.Color.A.ToString());
            xcolor.SetAttribute("R", this.Color.R.ToString());
            xcolor.SetAttribute("G", this.Color.G.ToString());
            xcolor.SetAttribute("B", this.Color.B.ToString());
            xmlColorMap.AppendChild(xcolor);
            XmlElement xisSolid = xmlDocument.CreateElement("IsSolid");
            xisSolid.InnerText = this.IsSolid.ToString();
            xmlColorMap.AppendChild(xisSolid);
            XmlElement xpmin = xmlDocument.CreateElement("PixelMin");
            xpmin.InnerText = this.UserMinPixelIntensity.ToString();
            xmlColorMap.AppendChild(xpmin);
            XmlElement xpmax = xmlDocument.CreateElement("PixelMax");
            xpmax.InnerText = this.UserMaxPixelIntensity.ToString();
            xmlColorMap.AppendChild(xpmax);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            var other = obj as ColorMap;
            if (other == null)
                return false;

            if (this.Color.Equals(other.Color)
                && this.IsSolid.Equals(other.IsSolid)
                && this.UserMinPixelIntensity.Equals(other.UserMinPixelIntensity)
                && this.UserMaxPixelIntensity.Equals(other.UserMaxPixelIntensity))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// IsSolid is left out of the hash, which is still consistent with Equals. Because every
        /// property is settable, a map must not change while it is used as a hash key.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Color.GetHashCode()
                ^ this.UserMinPixelIntensity.GetHashCode()
                ^ this.UserMaxPixelIntensity.GetHashCode();
        }
    }
}
