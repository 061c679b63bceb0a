/*
 * Holds one plane's T, C and Z indices in a dictionary and mirrors each into the TheT, TheC or
 * TheZ attribute of its XML element; any attribute missing at construction is written as 0. The
 * named properties and the char indexer work on the same entries, and only the indexer checks that
 * the letter is T, C or Z. BitmapSource stays in memory and is never written to the XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml;

namespace Maps.Common.Utils
{
	public class Plane
	{
		private readonly XmlElement xmlPlane;
		private static readonly char[] Dimensions = new[] { 'T', 'C', 'Z' };

		private BitmapSource bitmapSource;

		private readonly Dictionary<char, int> indices;

		public Plane(XmlElement xmlPlane)
		{
			this.xmlPlane = xmlPlane;
			bitmapSource = null;

			indices = new Dictionary<char, int>();

			foreach (char dim in Dimensions)
			{
				if (xmlPlane.HasAttribute("The" + dim))
				{
					// int.Parse throws if an existing attribute isn't an integer.
					indices[dim] = int.Parse(xmlPlane.GetAttribute("The" + dim));
				}
				else
				{
					indices[dim] = 0;
					xmlPlane.SetAttribute("The" + dim, indices[dim].ToString());
				}
			}
		}

		public BitmapSource BitmapSource
		{
			get { return bitmapSource; }
			set
			{
				if (bitmapSource != value)
					bitmapSource = value;
			}
		}
		public int Channel
		{
			get { return indices['C']; }
			set
			{
				if (indices['C'] != value)
				{
					indices['C'] = value;
					xmlPlane.SetAttribute("TheC", indices['C'].ToString());
				}
			}
		}
		public int ZIndex
		{
			get { return indices['Z']; }
			set
			{
				if (indices['Z'] != value)
				{
					indices['Z'] = value;
					xmlPlane.SetAttribute("TheZ", indices['Z'].ToString());
				}
			}
		}
		public int TimeIndex
		{
			get { return indices['T']; }
			set
			{
				if (indices['T'] != value)
				{
					indices['T'] = value;
					xmlPlane.SetAttribute("TheT", indices['T'].ToString());
				}
			}
		}

		/// <summary>
		/// Pixels.UpdatePlanesOrdering uses this to set indices by the letters of DimensionOrder.
		/// </summary>
		public int this[char dim]
		{
			get
			{
				if (!Dimensions.Contains(dim))
					throw new NotSupportedException("OME.Plane does not support dimension " + dim);

				return indices[dim];
			}
			set
			{
				if (!Dimensions.Contains(dim))
					throw new NotSupportedException("OME.Plane does not support dimension " + dim);

				if (indices[dim] != value)
				{
					indices[dim] = value;
					xmlPlane.SetAttribute("The" + dim, indices[dim].ToString());
				}
			}
		}

	}
}
