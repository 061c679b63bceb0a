/*
 * Holds the display settings of one image channel (identity, color, pixel ranges, opacity, gamma,
 * flags, a lookup table name, color maps and string metadata). Each notifying setter raises
 * PropertyChanged when it stores a new value. WriteToXml emits one child element per setting, then
 * one ColorMap and one Metadata element per entry, and ReadFromXml reads the same element names
 * back, using defaults for any that are absent. Setting LookupTableName resolves the table through
 * the lookup table service, so LookupTable follows the name. CopyFrom and Equals duplicate and
 * compare whole parameter sets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Media;
using System.Xml;
using Maps.Common.Services;
using Maps.Common.Types;
using Maps.Plugins.Interfaces;
using Decimal = Maps.Common.Types.Decimal;

namespace Maps.Common.Various
{
    public class ChannelParameters : IChannelPreprocessParameters, INotifyPropertyChanged
    {
        /// <summary>
        /// Every double setter passes this as the precision argument to
        /// Decimal.DoubleEqualsWithPrecision. A new value that this comparison judges equal to the
        /// stored one is discarded and raises no event.
        /// </summary>
        private const int FloatingPointComparaisonToleranceFor16BitsRange = 5;

        private int displayOrder;

        private bool isAdditive;

        private bool isVisible;
        private bool isInverted;
        private double pixelMin;
        private double computedPixelMin;
        private bool zeroIsTransparent;
        private bool saturationWarningEnabled;

        private string lutName;

        /// <summary>
        /// This is resolved from MapsServices on every access rather than cached, so
        /// PrepareLookupTable uses whichever service is registered at the time it runs.
        /// </summary>
        private ILookupTableService lookupTableService { get { return MapsServices.GetService<ILookupTableService>(); } }

        #region IChannelPreprocessParameters Members

        /// <summary>
        /// Each initializer here matches the fallback ReadFromXml uses when the matching element is
        /// absent, so a fresh instance and one read from XML without those elements agree on these
        /// values.
        /// </summary>
        private Guid guid = Guid.Empty;
        private string name = String.Empty;
        private Color color = Colors.White;
        private double pixelMax = 1.0;
        private double computedPixelMax = 1.0;
        private double opacity = 1.0; // 1.0 means opaque; 0.0 means transparent
        private double cameraPixelMax = 1.0;
        private double cameraScale = 65535;
        private double gamma = 1.0; // 1.0 means no gamma applied

        public Guid Guid
        {
            get { return this.guid; }
            set
            {
                // Like the other notifying setters, this comparison keeps re-assignment of the
                // current value silent: the field changes and PropertyChanged fires only for a
                // different value.
                if (this.guid != value)
                {
                    this.guid = value;
                    OnPropertyChanged("Guid");
                }
            }
        }

        public string Name
        {
            get { return this.name; }
            set
            {
                if (this.name != value)
                {
                    this.name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public int DisplayOrder
        {
            get { return this.displayOrder; }
            set
            {
                if (displayOrder != value)
                {
                    displayOrder = value;
                    OnPropertyChanged("DisplayOrder");
                }
            }
        }
        public bool IsAdditive
        {
            get { return this.isAdditive; }
            set
            {
                if (this.isAdditive != value)
                {
                    this.isAdditive = value;
                    OnPropertyChanged("IsAdditive");
                }
            }
        }
        public bool IsInverted
        {
            get { return this.isInverted; }
            set
            {
                if (this.isInverted != value)
                {
                    this.isInverted = value;
                    OnPropertyChanged("IsInverted");
                }
            }
        }
        public bool IsVisible
        {
            get { return this.isVisible; }
            set
            {
                if (this.isVisible != value)
                {
                    this.isVisible = value;
                    OnPropertyChanged("IsVisible");
                }
            }
        }
        public bool ZeroIsTransparent
        {
            get { return this.zeroIsTransparent; }
            set
            {
                if (this.zeroIsTransparent != value)
                {
                    this.zeroIsTransparent = value;
                    OnPropertyChanged("ZeroIsTransparent");
                }
            }
        }
        public Color Color
        {
            get { return this.color; }
            set
            {
                if (this.color != value)
                {
                    this.color = value;
                    OnPropertyChanged("Color");
                }
            }
        }
        public double PixelMin
        {
            get { return this.pixelMin; }
            set
            {
                // On a near-equal assignment the stored value is not updated, so the getter can
                // return a value slightly different from the one last assigned.
                if (!Decimal.DoubleEqualsWithPrecision(this.pixelMin, value, FloatingPointComparaisonToleranceFor16BitsRange))
                {
                    this.pixelMin = value;
                    OnPropertyChanged("PixelMin");
                }
            }
        }
        public double PixelMax
        {
            get { return this.pixelMax; }
            set
            {
                if (!Decimal.DoubleEqualsWithPrecision(this.pixelMax, value, FloatingPointComparaisonToleranceFor16BitsRange))
                {
                    this.pixelMax = value;
                    OnPropertyChanged("PixelMax");
                }
            }
        }
        public double ComputedPixelMin
        {
            get { return this.computedPixelMin; }
            set
            {
				if (!Decimal.DoubleEqualsWithPrecision(this.computedPixelMin, value, FloatingPointComparaisonToleranceFor16BitsRange))
                    {
                    this.computedPixelMin = value;
                    OnPropertyChanged("ComputedPixelMin");
                }
            }
        }
        public double ComputedPixelMax
        {
            get { return this.computedPixelMax; }
            set
            {
                if (!Decimal.DoubleEqualsWithPrecision(this.computedPixelMax, value, FloatingPointComparaisonToleranceFor16BitsRange))
                {
                    this.computedPixelMax = value;
                    OnPropertyChanged("ComputedPixelMax");
                }
            }
        }
        public double CameraPixelMax
        {
            get { return this.cameraPixelMax; }
            set
            {
                if (!Decimal.DoubleEqualsWithPrecision(this.cameraPixelMax, value, FloatingPointComparaisonToleranceFor16BitsRange))
                {
                    this.cameraPixelMax = value;
                    OnPropertyChanged("CameraPixelMax");
                }
            }
        }
        public double CameraScale
        {
            get { return this.cameraScale; }
            set
            {
                if (!Decimal.DoubleEqualsWithPrecision(this.cameraScale, value, FloatingPointComparaisonToleranceFor16BitsRange))
                {
                    this.cameraScale = value;
                    OnPropertyChanged("CameraScale");
                }
            }
        }
        public double Opacity
        {
            get { return this.opacity; }
            set
            {
                if (!Decimal.DoubleEqualsWithPrecision(this.opacity, value, FloatingPointComparaisonToleranceFor16BitsRange))
                {
                    this.opacity = value;
                    OnPropertyChanged("Opacity");
                }
            }
        }
        public double Gamma
        {
            get { return this.gamma; }
            set
            {
                if (!Decimal.DoubleEqualsWithPrecision(this.gamma, value, FloatingPointComparaisonToleranceFor16BitsRange))
                {
                    this.gamma = value;
                    OnPropertyChanged("Gamma");
                }
            }
        }

        /// <summary>
        /// Setting the name also replaces LookupTable, and a null name clears it.
        /// </summary>
        public string LookupTableName
        {
            get { return lutName; }
            set
            {
                if (lutName != value)
                {
                    lutName = value;
                    // This runs before the notification so that handlers reacting to
                    // LookupTableName already see the matching LookupTable.
                    PrepareLookupTable();
                    OnPropertyChanged("LookupTableName");
                }
            }
        }

        /// <summary>
        /// PrepareLookupTable assigns this, so it is null when LookupTableName is null or names a
        /// table the service does not return.
        /// </summary>
        public ILookupTable LookupTable { get; private set; }

        public bool SaturationWarningEnabled
        {
            get { return this.saturationWarningEnabled; }
            set
            {
                if (this.saturationWarningEnabled != value)
                {
                    this.saturationWarningEnabled = value;
                    OnPropertyChanged("SaturationWarningEnabled");
                }
            }
        }
        /// <summary>
        /// The list starts empty. ReadFromXml clears and refills it in place, and Equals compares
        /// its entries pairwise in order.
        /// </summary>
        public IList<ColorMap> ColorMaps { get; set; } = new List<ColorMap>();
        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot leave a null to invoke.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region IXmlSerializable Members

        /// <summary>
        /// Children are appended in a fixed order. ReadFromXml finds them by element name, so
        /// reading does not depend on that order, except that ColorMap elements come back in
        /// document order.
        /// </summary>
        public void WriteToXml(XmlDocument xmlDocument, XmlElement xmlChannelParameters)
        {
            XmlElement xguid = xmlDocument.CreateElement("Guid");
            xguid.InnerText = this.guid.ToString();
            xmlChannelParameters.AppendChild(xguid);

            XmlElement xname = xmlDocument.CreateElement("Name");
            xname.InnerText = this.name;
            xmlChannelParameters.AppendChild(xname);

            XmlElement xisadditive = xmlDocument.CreateElement("Additive");
            xisadditive.InnerText = this.isAdditive.ToString();
            xmlChannelParameters.AppendChild(xisadditive);

            XmlElement xisinverted = xmlDocument.CreateElement("Inverted");
            xisinverted.InnerText = this.isInverted.ToString();
            xmlChannelParameters.AppendChild(xisinverted);

            XmlElement xisvisible = xmlDocument.CreateElement("Visible");
            xisvisible.InnerText = this.isVisible.ToString();
            xmlChannelParameters.AppendChild(xisvisible);

            // Color is stored as four byte attributes rather than element text. ReadFromXml parses
            // each one with Byte.Parse, so all four must be present and within 0 to 255.
            XmlElement xcolor = xmlDocument.CreateElement("Color");
            xcolor.SetAttribute("A", color.A.ToString());
            xcolor.SetAttribute("R", color.R.ToString());
            xcolor.SetAttribute("G", color.G.ToString());
            xcolor.SetAttribute("B", color.B.ToString());
            xmlChannelParameters.AppendChild(xcolor);

            XmlElement xpminx = xmlDocument.CreateElement("PixelMin");
            // Doubles are formatted with the current culture and parsed back with the current
            // culture, so writing and reading need the same decimal separator.
            xpminx.InnerText = this.pixelMin.ToString();
            xmlChannelParameters.AppendChild(xpminx);

            XmlElement xpmax = xmlDocument.CreateElement("PixelMax");
            xpmax.InnerText = this.pixelMax.ToString();
            xmlChannelParameters.AppendChild(xpmax);

            XmlElement xcamerapmax = xmlDocument.CreateElement("CameraPixelMax");
            xcamerapmax.InnerText = this.cameraPixelMax.ToString();
            xmlChannelParameters.AppendChild(xcamerapmax);

            XmlElement xcamerascale = xmlDocument.CreateElement("CameraScale");
            xcamerascale.InnerText = this.cameraScale.ToString();
            xmlChannelParameters.AppendChild(xcamerascale);

            XmlElement xcpminx = xmlDocument.CreateElement("ComputedPixelMin");
            xcpminx.InnerText = this.computedPixelMin.ToString();
            xmlChannelParameters.AppendChild(xcpminx);

            XmlElement xcpmax = xmlDocument.CreateElement("ComputedPixelMax");
            xcpmax.InnerText = this.computedPixelMax.ToString();
            xmlChannelParameters.AppendChild(xcpmax);

            XmlElement xopacity = xmlDocument.CreateElement("Opacity");
            xopacity.InnerText = this.opacity.ToString();
            xmlChannelParameters.AppendChild(xopacity);

            XmlElement xgamma = xmlDocument.CreateElement("Gamma");
            xgamma.InnerText = this.gamma.ToString();
            xmlChannelParameters.AppendChild(xgamma);

            XmlElement xzeroIsTransparent = xmlDocument.CreateElement("ZeroIsTransparent");
            xzeroIsTransparent.InnerText = this.zeroIsTransparent.ToString();
            xmlChannelParameters.AppendChild(xzeroIsTransparent);

            XmlElement xsaturationWarningEnabled = xmlDocument.CreateElement("SaturationWarningEnabled");
            xsaturationWarningEnabled.InnerText = this.saturationWarningEnabled.ToString();
            xmlChannelParameters.AppendChild(xsaturationWarningEnabled);

            XmlElement xLookupTableName = xmlDocument.CreateElement("LookupTableName");
            // An empty name is read back as null rather than as an empty string.
            xLookupTableName.InnerText = this.LookupTableName;
            xmlChannelParameters.AppendChild(xLookupTableName);
            
            // Each color map gets its own ColorMap child, which the map fills itself, and the list
            // order becomes document order.
            foreach (ColorMap colorMap in this.ColorMaps)
            {
                XmlElement xColorMap = xmlDocument.CreateElement("ColorMap");
                colorMap.WriteToXml(xmlDocument, xColorMap);
                xmlChannelParameters.AppendChild(xColorMap);
            }

            // Entries are written in the dictionary's enumeration order, with the key as an
            // attribute and the value as text.
            foreach (KeyValuePair<string, string> pair in this.Metadata)
            {
                XmlElement metadata = xmlDocument.CreateElement("Metadata");
                metadata.SetAttribute("Key", pair.Key);
                metadata.InnerText = pair.Value;
                xmlChannelParameters.AppendChild(metadata);
            }
        }

        /// <summary>
        /// Backing fields are assigned directly, so apart from LookupTableName none of these
        /// assignments raises PropertyChanged. Listeners get no per-property events for the other
        /// settings after a load.
        /// </summary>
        public void ReadFromXml(XmlDocument xmlDocument, XmlElement xmlElement)
        {
            XmlElement xguid = xmlElement.SelectSingleNode("Guid") as XmlElement;
            // Guid.Parse throws on malformed text, and only a missing element falls back to
            // Guid.Empty.
            this.guid = (xguid != null) ? Guid.Parse(xguid.InnerText) : default(Guid);
            XmlElement xname = xmlElement.SelectSingleNode("Name") as XmlElement;
            this.name = (xname != null) ? xname.InnerText : String.Empty;
            XmlElement xisadditive = xmlElement.SelectSingleNode("Additive") as XmlElement;
            // A missing boolean element means false, with the exception of Visible below.
            this.isAdditive = (xisadditive != null) && Boolean.Parse(xisadditive.InnerText);
            XmlElement xisinverted = xmlElement.SelectSingleNode("Inverted") as XmlElement;
            this.isInverted = (xisinverted != null) && Boolean.Parse(xisinverted.InnerText);
            XmlElement xisvisible = xmlElement.SelectSingleNode("Visible") as XmlElement;
            // Visible is the one flag that defaults to true when its element is missing, unlike
            // the false the field holds in a new instance.
            this.isVisible = (xisvisible == null) || Boolean.Parse(xisvisible.InnerText);
            XmlElement xcolor = xmlElement.SelectSingleNode("Color") as XmlElement;
            if (xcolor != null)
            {
                // Because color is a field, its channel bytes can be assigned in place; a missing
                // attribute makes Byte.Parse throw.
                this.color.A = Byte.Parse(xcolor.GetAttribute("A"));
                this.color.R = Byte.Parse(xcolor.GetAttribute("R"));
                this.color.G = Byte.Parse(xcolor.GetAttribute("G"));
                this.color.B = Byte.Parse(xcolor.GetAttribute("B"));
            }
            else
            {
                this.color = Colors.White;
            }
            // Absent numeric elements fall back to the same values the fields start with, for
            // example PixelMin to 0.0, PixelMax to 1.0 and CameraScale to 65535.
            XmlElement xpmin = xmlElement.SelectSingleNode("PixelMin") as XmlElement;
            this.pixelMin = (xpmin != null) ? Double.Parse(xpmin.InnerText) : 0.0;
            XmlElement xpmax = xmlElement.SelectSingleNode("PixelMax") as XmlElement;
            this.pixelMax = (xpmax != null) ? Double.Parse(xpmax.InnerText) : 1.0;
            XmlElement xcameraPmax = xmlElement.SelectSingleNode("CameraPixelMax") as XmlElement;
            this.cameraPixelMax = (xcameraPmax != null) ? Double.Parse(xcameraPmax.InnerText) : 1.0;
            XmlElement xcameraScale = xmlElement.SelectSingleNode("CameraScale") as XmlElement;
            this.cameraScale = (xcameraScale != null) ? Double.Parse(xcameraScale.InnerText) : 65535;
            XmlElement xcpmin = xmlElement.SelectSingleNode("ComputedPixelMin") as XmlElement;
            this.computedPixelMin = (xcpmin != null) ? Double.Parse(xcpmin.InnerText) : 0.0;
            XmlElement xcpmax = xmlElement.SelectSingleNode("ComputedPixelMax") as XmlElement;
            this.computedPixelMax = (xcpmax != null) ? Double.Parse(xcpmax.InnerText) : 1.0;
            XmlElement xopacity = xmlElement.SelectSingleNode("Opacity") as XmlElement;
            this.opacity = (xopacity != null) ? Double.Parse(xopacity.InnerText) : 1.0;
            XmlElement xgamma = xmlElement.SelectSingleNode("Gamma") as XmlElement;
            this.gamma = (xgamma != null) ? Double.Parse(xgamma.InnerText) : 1.0;
            XmlElement xzeroIsTransparent = xmlElement.SelectSingleNode("ZeroIsTransparent") as XmlElement;
            this.zeroIsTransparent = (xzeroIsTransparent != null) && Boolean.Parse(xzeroIsTransparent.InnerText);
            XmlElement xsaturationWarningEnabled = xmlElement.SelectSingleNode("SaturationWarningEnabled") as XmlElement;
            this.saturationWarningEnabled = (xsaturationWarningEnabled != null) && Boolean.Parse(xsaturationWarningEnabled.InnerText);
            XmlElement xLookupTableName = xmlElement.SelectSingleNode("LookupTableName") as XmlElement;
            // Unlike the other settings, this goes through the property. The lookup table is
            // therefore resolved, a warning is logged if it is unknown, and LookupTableName is
            // notified when it changes.
            this.LookupTableName = xLookupTableName != null && !string.IsNullOrEmpty(xLookupTableName.InnerText) ? xLookupTableName.InnerText : null;

            // Existing color maps and metadata are discarded first, so reading replaces them
            // rather than merging.
            this.ColorMaps.Clear();
            foreach (XmlElement childElement in xmlElement.SelectNodes("ColorMap"))
            {
                ColorMap colorMap = new ColorMap();
                colorMap.ReadFromXml(xmlDocument, childElement);
                this.ColorMaps.Add(colorMap);
            }

            this.Metadata.Clear();
            foreach (XmlElement childElement in xmlElement.SelectNodes("Metadata"))
            {
                string key = childElement.GetAttribute("Key");
                string value = childElement.InnerText;
                // With the default Dictionary, two Metadata elements sharing a Key make Add throw
                // partway through, after the earlier settings have already been overwritten.
                this.Metadata.Add(key, value);
            }
        }

        /// <summary>
        /// With a null name there is no table; an unknown name logs a warning and also yields null.
        /// Either way, the result replaces the previous LookupTable.
        /// </summary>
        private void PrepareLookupTable()
        {
            ILookupTable lut = null;
            if (this.lutName != null)
            {
                lut = this.lookupTableService.GetLookupTable(this.lutName);
                if (lut == null)
                {
                    Maps.Common.Properties.Log.Warning("LookupTable not found: " + this.lutName);
                }
            }
            this.LookupTable = lut;
        }

        #endregion

        /// <summary>
        /// Free-form string pairs are persisted as Metadata elements and included in Equals. The
        /// setter can swap in any IDictionary.
        /// </summary>
        public IDictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Every public property of the source is copied by reflection through this instance's
        /// setters, so changed values raise PropertyChanged and LookupTableName re-resolves its
        /// table. ColorMaps and Metadata are assigned by reference, so both instances then hold the
        /// same list and dictionary objects. Reflection does not define the visiting order, so no
        /// handler should rely on one property being set before another.
        /// </summary>
        public void CopyFrom(ChannelParameters parameters)
        {
            foreach (PropertyInfo pi in parameters.GetType().GetProperties())
            {
                PropertyInfo localProp = this.GetType().GetProperty(pi.Name);
                localProp.SetValue(this, pi.GetValue(parameters, null), null);
            }
        }

        /// <summary>
        /// Two instances are equal when every stored setting matches, their color maps match
        /// element by element in order, and both metadata dictionaries hold the same key/value
        /// pairs.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;

            var other = obj as ChannelParameters;
            if(other == null)
                return false;

            // Doubles are compared here with exact Equals, not with the setters' tolerance, so two
            // values a setter would treat as the same can still make instances unequal.
            if (this.guid.Equals(other.guid)
                && this.name.Equals(other.name)
                && this.isAdditive.Equals(other.isAdditive)
                && this.isVisible.Equals(other.isVisible)
                && this.isInverted.Equals(other.isInverted)
                && this.color.Equals(other.color)
                && this.pixelMin.Equals(other.pixelMin)
                && this.pixelMax.Equals(other.pixelMax)
                && this.computedPixelMin.Equals(other.computedPixelMin)
                && this.computedPixelMax.Equals(other.computedPixelMax)
                && this.opacity.Equals(other.Opacity)
                && this.cameraPixelMax.Equals(other.cameraPixelMax)
                && this.cameraScale.Equals(other.cameraScale)
                && this.gamma.Equals(other.gamma)
                && this.zeroIsTransparent.Equals(other.zeroIsTransparent)
                && this.saturationWarningEnabled.Equals(other.saturationWarningEnabled))
            {
                // String == compares contents, and two null names count as equal.
                if (!(this.LookupTableName == other.LookupTableName))
                    return false;

                // Both lists being null counts as a match. A single null list, a different count
                // or any differing entry at the same index fails.
                if (!(this.ColorMaps == null && other.ColorMaps == null))
                {
                    if (this.ColorMaps == null || other.ColorMaps == null)
                        return false;

                    if (this.ColorMaps.Count != other.ColorMaps.Count)
                        return false;

                    for (int i = 0; i < ColorMaps.Count; i++)
                    {
                        if (!ColorMaps[i].Equals(other.ColorMaps[i]))
                            return false;
                    }
                }

                // Checking both directions catches keys present on only one side and any value
                // that differs for a shared key.
                foreach (var pair in this.Metadata)
                {
                    if (!other.Metadata.ContainsKey(pair.Key) || other.Metadata[pair.Key] != pair.Value)
                        return false;
                }

                foreach (var pair in other.Metadata)
                {
                    if (!this.Metadata.ContainsKey(pair.Key) || this.Metadata[pair.Key] != pair.Value)
                        return false;
                }

                return true;
            }

            return false;
        }
        /// <summary>
        /// Only the Guid feeds the hash, which stays consistent with Equals because equal instances
        /// share a Guid. Changing Guid while the instance sits in a hashed collection would leave
        /// it under the wrong hash.
        /// </summary>
        public override int GetHashCode()
        {
            return this.guid.GetHashCode();
        }
    }
}
