/*
 * Wraps an XML element and exposes its FirstT, FirstC and FirstZ attributes as integers, read once
 * at construction with 0 for a missing attribute. Setters write back to the element only when the
 * value changes, so setting 0 on an absent attribute adds nothing. A non-numeric attribute makes
 * the constructor throw.
 */
using System.Xml;

namespace Maps.Common.Utils
{
    public class TiffData
    {
        private readonly XmlElement xmlTiffData;

        public TiffData(XmlElement xmlTiffData)
        {
            this.xmlTiffData = xmlTiffData;

            firstT = xmlTiffData.HasAttribute("FirstT") ? int.Parse(xmlTiffData.GetAttribute("FirstT")) : 0;
            firstC = xmlTiffData.HasAttribute("FirstC") ? int.Parse(xmlTiffData.GetAttribute("FirstC")) : 0;
            firstZ = xmlTiffData.HasAttribute("FirstZ") ? int.Parse(xmlTiffData.GetAttribute("FirstZ")) : 0;
        }

        private int firstZ;
        public int FirstZ { get { return firstZ; } set { if (firstZ != value) { firstZ = value; xmlTiffData.SetAttribute("FirstZ", firstZ.ToString()); } } }
        private int firstT;
        public int FirstT { get { return firstT; } set { if (firstT != value) { firstT = value; xmlTiffData.SetAttribute("FirstT", firstT.ToString()); } } }
        private int firstC;
        public int FirstC { get { return firstC; } set { if (firstC != value) { firstC = value; xmlTiffData.SetAttribute("FirstC", firstC.ToString()); } } }
    }
}
