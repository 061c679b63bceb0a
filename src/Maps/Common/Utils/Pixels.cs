/*
 * Wraps a Pixels XML element and keeps typed fields in step with its attributes, writing every
 * change straight back into the element. The constructor writes defaults for missing attributes,
 * loads the Channel, TiffData and Plane children, adds channels up to SizeC and makes sure at
 * least one TiffData exists. Setters compare first and write the attribute only on change. SizeC
 * also adds or removes Channel elements, and a new DimensionOrder rebuilds the planes.
 * UpdatePlanes sizes the plane list from the sizes minus the first TiffData's offsets, then
 * UpdatePlanesOrdering gives each plane its T, C and Z indices.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using System.Xml;
using Maps.Common.Types;
using MapsGeneratedCode;

namespace Maps.Common.Utils
{
	public class Pixels
	{
		private readonly XmlDocument xmlDocument;
		private readonly XmlNamespaceManager xmlNamespaceManager;
		private readonly string omeWritePrefix;
		private readonly string omeReadPrefix;
		/// <summary>
		/// Only these five letters are accepted by InitializeSizeAttribute, and they are the keys
		/// of the sizes dictionary.
		/// </summary>
		private static readonly char[] Dimensions = new[] { 'X', 'Y', 'Z', 'C', 'T' };
		private readonly Dictionary<char, int> sizes;
		private string dimensionOrder;
		private string type;
		private double physicalSizeX;
		private double physicalSizeY;
		private string physicalSizeXUnit;
		private string physicalSizeYUnit;

		private readonly IList<Channel> channels;
		/// <summary>
		/// ReadOnlyCollection wraps the live list, so callers see channels being added and removed
		/// but can't change the list through Channels.
		/// </summary>
		private readonly ReadOnlyCollection<Channel> readOnlyChannels;
		private readonly IList<Plane> planes;
		private readonly ReadOnlyCollection<Plane> readOnlyPlanes;
		private readonly IList<TiffData> tiffDatas;

		public Pixels(XmlDocument xmlDocument, XmlNamespaceManager xmlNamespaceManager, XmlElement xmlPixels, string omeReadPrefix, string omeWritePrefix)
		{
			this.xmlDocument = xmlDocument;
			this.xmlNamespaceManager = xmlNamespaceManager;
			this.omeReadPrefix = omeReadPrefix;
			this.omeWritePrefix = omeWritePrefix;

			// Must be set before InitializeSizeAttribute runs, since that method reads and writes
			// through XmlPixels.
			XmlPixels = xmlPixels;

			sizes = new Dictionary<char, int>();

			if (xmlPixels.HasAttribute("DimensionOrder"))
			{
				dimensionOrder = xmlPixels.GetAttribute("DimensionOrder");
			}
			else
			{
				dimensionOrder = "XYZCT";
				// A missing DimensionOrder is written back into the element, so the XML and the
				// field agree from here on; Type below follows the same rule.
				xmlPixels.SetAttribute("DimensionOrder", dimensionOrder);
			}

			if (xmlPixels.HasAttribute("Type"))
			{
				type = xmlPixels.GetAttribute("Type");
			}
			else
			{
				type = "uint16";
				xmlPixels.SetAttribute("Type", type);
			}

			if (xmlPixels.HasAttribute("PhysicalSizeX"))
			{
				// double.Parse uses the invariant culture, so a decimal point parses the same
				// under every locale.
				physicalSizeX = double.Parse(xmlPixels.GetAttribute("PhysicalSizeX"), CultureInfo.InvariantCulture);
			}

			if (xmlPixels.HasAttribute("PhysicalSizeY"))
			{
				physicalSizeY = double.Parse(xmlPixels.GetAttribute("PhysicalSizeY"), CultureInfo.InvariantCulture);
			}

			if (xmlPixels.HasAttribute("PhysicalSizeXUnit"))
			{
				PhysicalSizeXUnit = xmlPixels.GetAttribute("PhysicalSizeXUnit");
			}

			if (xmlPixels.HasAttribute("PhysicalSizeYUnit"))
			{
				this.physicalSizeYUnit = xmlPixels.GetAttribute("PhysicalSizeYUnit");
			}
			
			// Sizes have to be loaded before the channel loop, which reads sizes['C']. X and Y
			// default to 0, and Z, T and C default to 1; int.Parse throws on a non-numeric Size
			// attribute.
			InitializeSizeAttribute('X', 0);
			InitializeSizeAttribute('Y', 0);
			InitializeSizeAttribute('Z', 1);
			InitializeSizeAttribute('T', 1);
			InitializeSizeAttribute('C', 1);

			channels = new List<Channel>();
			readOnlyChannels = new ReadOnlyCollection<Channel>(channels);

			planes = new List<Plane>();
			readOnlyPlanes = new ReadOnlyCollection<Plane>(planes);

			tiffDatas = new List<TiffData>();

			foreach (XmlElement xmlChannel in xmlPixels.SelectNodes(omeReadPrefix + "Channel", xmlNamespaceManager))
			{
				// Channel elements beyond SizeC stay in the XML but are not wrapped, so Channels
				// holds at most SizeC entries.
				if (channels.Count >= sizes['C'])
					break;

				Channel channel = new Channel(xmlChannel);
				channels.Add(channel);
			}

			// Missing channels get IDs from their list position and are coloured white; e.g. with
			// SizeC 3 and one existing channel, the new ones are "Channel:1" and "Channel:2".
			while (channels.Count < sizes['C'])
			{
				XmlElement xmlChannel = xmlDocument.CreateElement(omeWritePrefix, "Channel", xmlNamespaceManager.LookupNamespace(omeWritePrefix));
				xmlChannel.SetAttribute("ID", "Channel:" + channels.Count);
				xmlPixels.AppendChild(xmlChannel);

				Channel channel = new Channel(xmlChannel);
				channels.Add(channel);
				channel.Color = Colors.White;
			}

			this.tiffDatas.Clear();
			foreach (XmlElement xmlTiffData in xmlPixels.SelectNodes(omeReadPrefix + "TiffData", xmlNamespaceManager))
			{
				TiffData tiffData = new TiffData(xmlTiffData);
				tiffDatas.Add(tiffData);
			}

			// After this, tiffDatas always has an entry at index 0, which UpdatePlanes and
			// UpdatePlanesOrdering read.
			if (tiffDatas.Count == 0)
			{
				XmlElement xmlTiffData = xmlDocument.CreateElement(omeWritePrefix, "TiffData", xmlNamespaceManager.LookupNamespace(omeWritePrefix));
				xmlPixels.AppendChild(xmlTiffData);

				TiffData tiffData = new TiffData(xmlTiffData);
				tiffDatas.Add(tiffData);
			}

			planes.Clear();
			foreach (XmlElement xmlPlane in xmlPixels.SelectNodes(omeReadPrefix + "Plane", xmlNamespaceManager))
			{
				Plane plane = new Plane(xmlPlane);
				planes.Add(plane);
			}
		}

		/// <summary>
		/// Reads one dimension's Size attribute into sizes, or writes the default into both when
		/// the attribute is absent.
		/// </summary>
		private void InitializeSizeAttribute(char dim, int defaultValue)
		{
			if (!Dimensions.Contains(dim))
				throw new NotSupportedException("OME.Pixels does not support dimension " + dim);

			if (XmlPixels.HasAttribute("Size" + dim))
			{
				sizes[dim] = int.Parse(XmlPixels.GetAttribute("Size" + dim));
			}
			else
			{
				XmlPixels.SetAttribute("Size" + dim, defaultValue.ToString());
				sizes[dim] = defaultValue;
			}
		}

		public XmlElement XmlPixels { get; }

		public string Type
		{
			get
			{
				return this.type;
			}
			set
			{
				if (this.type != value)
				{
					this.type = value;
					XmlPixels.SetAttribute("Type", this.type);
				}
			}
		}

		public int SizeX
		{
			get { return sizes['X']; }
			set
			{
				if (sizes['X'] != value)
				{
					sizes['X'] = value;
					XmlPixels.SetAttribute("SizeX", sizes['X'].ToString());
				}
			}
		}
		public int SizeY
		{
			get { return sizes['Y']; }
			set
			{
				if (sizes['Y'] != value)
				{
					sizes['Y'] = value;
					XmlPixels.SetAttribute("SizeY", sizes['Y'].ToString());
				}
			}
		}
		public int SizeZ
		{
			get { return sizes['Z']; }
			set
			{
				if (sizes['Z'] != value)
				{
					sizes['Z'] = value;
					XmlPixels.SetAttribute("SizeZ", sizes['Z'].ToString());
					
				}
			}
		}
		public int SizeC
		{
			get { return sizes['C']; }
			set
			{
				if (sizes['C'] != value)
				{
					sizes['C'] = value;
					XmlPixels.SetAttribute("SizeC", sizes['C'].ToString());
				}

				// These loops run even when the value is unchanged, so setting SizeC also brings
				// the channel list back to that count, dropping channels from the end or appending
				// white ones.
				while (channels.Count > value)
				{
					XmlPixels.RemoveChild(channels[channels.Count - 1].XmlChannel);
					channels.RemoveAt(channels.Count - 1);
				}

				while (channels.Count < value)
				{
					XmlElement xmlChannel = xmlDocument.CreateElement(omeWritePrefix, "Channel", xmlNamespaceManager.LookupNamespace(omeWritePrefix));
					xmlChannel.SetAttribute("ID", "Channel:" + channels.Count);
					XmlPixels.AppendChild(xmlChannel);

					Channel channel = new Channel(xmlChannel);
					channels.Add(channel);
					channel.Color = Colors.White;
				}
			}
		}
		public int SizeT
		{
			get { return sizes['T']; }
			set
			{
				if (sizes['T'] != value)
				{
					sizes['T'] = value;
					XmlPixels.SetAttribute("SizeT", sizes['T'].ToString());
				}
			}
		}

		public string DimensionOrder
		{
			get { return dimensionOrder; }
			// Only a changed order rebuilds the planes; the new order is also written to the
			// DimensionOrder attribute here.
			set
			{
				if (dimensionOrder != value)
				{
					dimensionOrder = value;
					XmlPixels.SetAttribute("DimensionOrder", dimensionOrder);
					UpdatePlanes();
				}
			}
		}

		public double PhysicalSizeX
		{
			get { return this.physicalSizeX; }
			set
			{
				// Writes only when DoubleEqualsWithDelta reports that the values differ; the
				// invariant culture keeps a decimal point in the attribute under any locale.
				if (!Maps.Common.Types.Decimal.DoubleEqualsWithDelta(value, this.physicalSizeX))
				{
					this.physicalSizeX = value;
					XmlPixels.SetAttribute("PhysicalSizeX", this.physicalSizeX.ToString(CultureInfo.InvariantCulture));
				}
			}
		}

		public double PhysicalSizeY
		{
			get { return this.physicalSizeY; }
			set
			{
				if (!Maps.Common.Types.Decimal.DoubleEqualsWithDelta(value, this.physicalSizeY))
				{
					this.physicalSizeY = value;
					XmlPixels.SetAttribute("PhysicalSizeY", this.physicalSizeY.ToString(CultureInfo.InvariantCulture));
				}
			}
		}
		public string PhysicalSizeXUnit
		{
			get
			{
				return this.physicalSizeXUnit;
			}
			set
			{
				if (this.physicalSizeXUnit != value)
				{
					this.physicalSizeXUnit = value;
					XmlPixels.SetAttribute("PhysicalSizeXUnit", this.physicalSizeXUnit);
					
				}
			}
		}
		public string PhysicalSizeYUnit
		{
			get
			{
				return this.physicalSizeYUnit;
			}
			set
			{
				if (this.physicalSizeYUnit != value)
				{
					this.physicalSizeYUnit = value;
					XmlPixels.SetAttribute("PhysicalSizeYUnit", this.physicalSizeYUnit);
					
				}
			}
		}
		public IList<Channel> Channels
		{
			get { return readOnlyChannels; }
		}

		public IList<Plane> Planes
		{
			get { return readOnlyPlanes; }
		}

		/// <summary>
		/// Appends to both the Pixels element and the list, so the Plane elements and the list stay
		/// in the same order.
		/// </summary>
		public Plane AddPlane()
		{
			XmlElement xmlPlane = xmlDocument.CreateElement(omeWritePrefix, "Plane", xmlNamespaceManager.LookupNamespace(omeWritePrefix));
			XmlPixels.AppendChild(xmlPlane);

			Plane plane = new Plane(xmlPlane);
			planes.Add(plane);
			return plane;
		}

		public void RemovePlane(Plane plane)
		{
			XmlNamespaceManager nsmgr = xmlNamespaceManager;
			int index = planes.IndexOf(plane);
			// The plane's list index picks the XML Plane element at the same position, so this
			// depends on the list and the elements staying in the same order; the plane must be in
			// the list.
			XmlElement xmlPlane = XmlPixels.SelectNodes(omeReadPrefix + "Plane", nsmgr)[index] as XmlElement;
			XmlPixels.RemoveChild(xmlPlane);
			planes.RemoveAt(index);
		}

		public void RemoveAllPlanes()
		{
			XmlNamespaceManager nsmgr = xmlNamespaceManager;
			// The query result is copied into a list first, so no node is removed while the result
			// is still being enumerated.
			foreach (XmlNode xmlPlane in XmlPixels.SelectNodes(omeReadPrefix + "Plane", nsmgr).Cast<XmlNode>().ToList())
			{
				XmlPixels.RemoveChild(xmlPlane);
			}
			planes.Clear();
		}

		/// <summary>
		/// Nested loops over the last three letters of DimensionOrder: position 4 is the outermost,
		/// slowest loop, position 3 the middle one and position 2 the innermost. Each loop runs
		/// from the first TiffData's offset up to the full size. Positions 2 to 4 must be Z, C and
		/// T in some order, because only those are keys of originDictionary. The planes list must
		/// already be large enough, which UpdatePlanes ensures.
		/// </summary>
		public void UpdatePlanesOrdering()
		{
			Dictionary<char, int> originDictionary = new Dictionary<char, int>();
			originDictionary['T'] = this.tiffDatas[0].FirstT;
			originDictionary['C'] = this.tiffDatas[0].FirstC;
			originDictionary['Z'] = this.tiffDatas[0].FirstZ;

			int cStart = originDictionary[dimensionOrder[4]];
			int tStart = originDictionary[dimensionOrder[3]];
			int zStart = originDictionary[dimensionOrder[2]];
			int outLen = sizes[dimensionOrder[4]];
			int innerLen = sizes[dimensionOrder[3]];
			int middleLen = sizes[dimensionOrder[2]];

			int planeIndex = 0;
			// Example: order "XYZCT" with SizeT 2, SizeC 2, SizeZ 1 and zero offsets gives (T,C,Z)
			// = (0,0,0), (0,1,0), (1,0,0), (1,1,0) for planes 0 to 3.
			for (int t = cStart; t < outLen; t++)
			{
				for (int i = tStart; i < innerLen; i++)
				{
					for (int z = zStart; z < middleLen; z++)
					{
						planes[planeIndex][dimensionOrder[4]] = t;
						planes[planeIndex][dimensionOrder[3]] = i;
						planes[planeIndex][dimensionOrder[2]] = z;

						planeIndex++;
					}
				}
			}
		}

		/// <summary>
		/// Brings the plane count to (SizeC − FirstC) × (SizeT − FirstT) × (SizeZ − FirstZ) by
		/// adding or removing planes at the end, then renumbers them. E.g. sizes C 3, T 2 and Z 4
		/// with zero offsets give 24 planes.
		/// </summary>
		public void UpdatePlanes()
		{
			int sizeC = SizeC - this.tiffDatas[0].FirstC;
			int sizeT = SizeT - this.tiffDatas[0].FirstT;
			int sizeZ = SizeZ - this.tiffDatas[0].FirstZ;

			// This matches the number of iterations in UpdatePlanesOrdering, whose loops run from
			// each offset up to each size, so every plane gets indices and none is overrun.
			int nPlanes = sizeC * sizeT * sizeZ;
			
			while (nPlanes > planes.Count)
			{
				this.AddPlane();
			}

			while (nPlanes < planes.Count)
			{
				this.RemovePlane(planes[planes.Count - 1]);
			}

			this.UpdatePlanesOrdering();
		}
	}
}
