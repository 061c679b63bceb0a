/*
 * Wraps a Channel XML element; ID, Name and Color read and write its attributes directly. Color is
 * stored as a signed decimal integer that packs red, green, blue and alpha from the high byte
 * down, and a missing or empty value reads as white.
 */
using System;
using System.Windows.Media;
using System.Xml;

namespace MapsGeneratedCode
{
	public class Channel
	{
		private readonly XmlElement xmlChannel;
		public XmlElement XmlChannel { get { return xmlChannel; } }
		public Channel(XmlElement xmlChannel)
		{
			this.xmlChannel = xmlChannel;
			ID = xmlChannel.GetAttribute("ID");
			Name = xmlChannel.GetAttribute("Name");

			var colorStr = xmlChannel.GetAttribute("Color");
			if (!String.IsNullOrEmpty(colorStr))
			{
				// Formatting as eight hex digits gives RRGGBBAA; e.g. "-1" becomes "ffffffff",
				// which reads as opaque white.
				colorStr = int.Parse(colorStr).ToString("x8");
				Color = Color.FromArgb(
					/*alfa*/Convert.ToByte(colorStr.Substring(6, 2), 16),
					/*red*/Convert.ToByte(colorStr.Substring(0, 2), 16),
					/*green*/Convert.ToByte(colorStr.Substring(2, 2), 16),
					/*blue*/Convert.ToByte(colorStr.Substring(4, 2), 16));
			}
		}

		public string ID
		{
			get
			{
				return xmlChannel.GetAttribute("ID");
			}
			set
			{
				if (value != ID)
					xmlChannel.SetAttribute("ID", value);
			}
		}

		public string Name
		{
			get
			{
				return xmlChannel.GetAttribute("Name");
			}
			set
			{
				if (value != Name)
					xmlChannel.SetAttribute("Name", value);
			}
		}

		public Color Color
		{
			get
			{
				if(xmlChannel.HasAttribute("Color"))
				{
					var colorStr = xmlChannel.GetAttribute("Color");
					if (!String.IsNullOrEmpty(colorStr))
					{
						colorStr = int.Parse(colorStr).ToString("x8");
						return Color.FromArgb(
							/*alfa*/Convert.ToByte(colorStr.Substring(6, 2), 16),
							/*red*/Convert.ToByte(colorStr.Substring(0, 2), 16),
							/*green*/Convert.ToByte(colorStr.Substring(2, 2), 16),
							/*blue*/Convert.ToByte(colorStr.Substring(4, 2), 16));
					}
					return Colors.White;
				}
				else
					return Colors.White;
			}
			set
			{
				// (255 << 24) is negative as an int, so opaque white sums to -1 and is stored as
				// "-1", which the getter reads back as white.
				int intColor = (value.R << 24) + (value.G << 16) + (value.B << 8) + value.A;
				xmlChannel.SetAttribute("Color", intColor.ToString());
			}
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
