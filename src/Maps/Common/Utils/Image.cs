/*
 * Builds, loads and saves an OME-XML description of a multi-plane image and carries that XML
 * inside TIFF files. This class and the Pixels object it creates share one XmlDocument, one
 * namespace manager and two prefixes: the read prefix goes into XPath queries, and the write
 * prefix is used when elements are created. The constructor builds a new OME root with one Image
 * element. InitializeFromXmlString replaces the document and every cached element from existing
 * text. Read and Write move the XML through the Title of the first TIFF frame, and the property
 * setters edit the cached elements in place.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Media.Imaging;
using System.Xml;

namespace Maps.Common.Utils
{
	public class Image
	{
		/// <summary>
		/// WriteToXmlString serializes this document as it is. InitializeFromXmlString replaces it
		/// as a whole and reassigns the cached elements below, so none of them points into the old
		/// document.
		/// </summary>
		private XmlDocument xmlDocument;
		private XmlNamespaceManager xmlNamespaceManager;
		private XmlElement xmlImage;
		/// <summary>
		/// Prefix passed to CreateElement. It is empty when a loaded file declares the OME
		/// namespace only as the default namespace, and newly created elements then carry no
		/// prefix.
		/// </summary>
		private string omeWritePrefix;
		/// <summary>
		/// Prefix with its colon, put in front of element names in XPath queries such as
		/// "OME:Image". XPath needs a bound prefix even for a default namespace, which is why this
		/// can differ from the write prefix.
		/// </summary>
		private string omeReadPrefix;

		private string name;
        private string description;
        private XmlElement xmlDescription; 
		private DateTime timestamp;
        private XmlElement xmlTimestamp;

		public Image()
		{
			omeReadPrefix = string.Empty;
			omeWritePrefix = string.Empty;
			name = string.Empty;
			description = string.Empty;
			timestamp = DateTime.Now;

			//Создаем xml-документ
			xmlDocument = new XmlDocument();
			xmlDocument.CreateXmlDeclaration("1.0", "UTF-8", null);
			xmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
			xmlNamespaceManager.AddNamespace("OME", "http://www.openmicroscopy.org/Schemas/OME/2010-06");
			xmlNamespaceManager.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
			// Example: read prefix "OME:" plus "Image" gives the query "OME:Image", while the bare
			// "OME" is what CreateElement receives.
			omeReadPrefix = "OME:";
			omeWritePrefix = "OME";
			// Создаем корневой элемент ome
			XmlElement xmlOme = xmlDocument.CreateElement
				("OME", xmlNamespaceManager.LookupNamespace(omeWritePrefix));
			// The root declares the default namespace, the "OME" prefix and xsi explicitly, so the
			// first, prefix-based search in InitializeFromXmlString finds "OME" when this output
			// is read back.
			xmlOme.SetAttribute("xmlns", "http://www.openmicroscopy.org/Schemas/OME/2010-06");
			xmlOme.SetAttribute("xmlns:OME", "http://www.openmicroscopy.org/Schemas/OME/2010-06");
			xmlOme.SetAttribute("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
			string schemaLocation = "http://www.openmicroscopy.org/Schemas/OME/2010-06";
			schemaLocation += " ";
			schemaLocation += "http://www.openmicroscopy.org/Schemas/OME/2010-06/ome.xsd";
			// xsi:schemaLocation pairs the namespace URI with its schema file, separated by a
			// single space.
			xmlOme.SetAttribute("schemaLocation", "http://www.w3.org/2001/XMLSchema-instance",
							                    schemaLocation);

			xmlImage = xmlDocument.CreateElement(omeWritePrefix, "Image",
				xmlNamespaceManager.LookupNamespace(omeWritePrefix));
			xmlImage.SetAttribute("ID", "Image:0");
			// Name is still empty at this point, so the attribute stays empty until the Name
			// setter changes it.
			xmlImage.SetAttribute("Name", Name);
			xmlDescription = xmlDocument.CreateElement(omeWritePrefix, "Description",
				xmlNamespaceManager.LookupNamespace(omeWritePrefix));
			xmlDescription.InnerText = description;
			xmlImage.AppendChild(xmlDescription);
			xmlTimestamp = xmlDocument.CreateElement(omeWritePrefix, "AcquiredDate",
				xmlNamespaceManager.LookupNamespace(omeWritePrefix));
			// The "s" format gives the sortable yyyy-MM-ddTHH:mm:ss form, without fractional
			// seconds or a time-zone offset.
			xmlTimestamp.InnerText = timestamp.ToString("s");
			xmlImage.AppendChild(xmlTimestamp);

			xmlOme.AppendChild(xmlImage);
			//такой порядок а то не проходит валидации:
			//сначала пишем элемент OME окончательно
			xmlDocument.AppendChild(xmlOme);

			// Создаем описание плоскостей
			XmlElement xmlPixels = xmlDocument.CreateElement(omeWritePrefix, "Pixels",
				xmlNamespaceManager.LookupNamespace(omeWritePrefix));
			// A document built by the constructor holds exactly one Image, "Image:0", with one
			// Pixels, "Pixels:0".
			xmlPixels.SetAttribute("ID", "Pixels:0");

			xmlImage.AppendChild(xmlPixels);

			// Pixels receives references to the shared document, the namespace manager, its
			// element and both prefixes.
			Pixels = new Pixels(xmlDocument, xmlNamespaceManager, xmlPixels, omeReadPrefix, omeWritePrefix);
		}

		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				// The attribute is rewritten only when the value changes, which keeps the field
				// and the XML equal for WriteToXmlString.
				if (name != value)
				{
					name = value;
					xmlImage.SetAttribute("Name", name);
				}
			}
		}

		public string Description
		{
			get
			{
				return description;
			}
			set
			{
				if (description != value)
				{
					description = value;
					xmlDescription.InnerText = description;
				}
			}
		}

		public DateTime Timestamp
		{
			get
			{
				return timestamp;
			}
			set
			{
				if (timestamp != value)
				{
					timestamp = value;
					// Written back in the same "s" form the constructor uses.
					xmlTimestamp.InnerText = timestamp.ToString("s");
				}
			}
		}

		public Pixels Pixels
		{
			get;
			private set;
		}

		public string WriteToXmlString()
		{
			// A plain StringWriter reports UTF-16. Utf8StringWriter reports UTF-8, so any encoding
			// the XML writer declares is UTF-8.
			using (Utf8StringWriter stringWriter = new Utf8StringWriter())
			{
				using (XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter))
				{
					xmlDocument.Save(xmlWriter);
				}
				string xmlString = stringWriter.ToString();
				return xmlString;
			}
		}

		/// <summary>
		/// Any failure is rethrown as InvalidDataException with the cause as its inner exception.
		/// This covers an unsupported namespace layout, malformed XML and an unparsable date. By
		/// then xmlDocument and other fields may already be replaced.
		/// </summary>
		public void InitializeFromXmlString(string xmlString)
		{
			try
			{
				using (StringReader stringReader = new StringReader(xmlString))
				{
					using (XmlTextReader xmlReader = new XmlTextReader(stringReader))
					{
						// A null resolver stops the reader from fetching external DTDs or entities
						// that the text references.
						xmlReader.XmlResolver = null;
						xmlDocument = new XmlDocument();
						xmlDocument.Load(xmlReader);

						var namespaces = xmlDocument.DocumentElement.CreateNavigator().GetNamespacesInScope(XmlNamespaceScope.All);
						xmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
						omeWritePrefix = null;
						foreach (var entry in namespaces)
						{
							xmlNamespaceManager.AddNamespace(entry.Key, entry.Value);
							// The comparison ignores case, so "OME", "ome" or "Ome" all become the
							// write prefix, keeping the file's own spelling.
							if (string.Compare(entry.Key, "ome", StringComparison.OrdinalIgnoreCase) == 0)
							{
								omeWritePrefix = entry.Key;
							}
						}

						// If there is no OME prefix, check the namespace values
						if (omeWritePrefix == null)
						{
							// Fallback: the first declaration whose URI contains "ome" in any case
							// is used. If nothing matches, a NotSupportedException is thrown, and
							// the catch below wraps it.
							foreach (var entry in namespaces)
							{
								// Some xml file may defind default xmlns namesapce for ome without prefix
								// Handle a file of that kind
								if (entry.Value.IndexOf("ome", StringComparison.InvariantCultureIgnoreCase) >= 0)
								{
									if (!string.IsNullOrEmpty(entry.Key))
									{
										omeWritePrefix = entry.Key;
										omeReadPrefix = omeWritePrefix + ':';
										break;
									}
									// Empty prefix means the file has OME namespace url defined directly in xmlns
									// We need to add OME prefix manually
									// That related with read only and must not be stored to the file
									omeWritePrefix = string.Empty;
									omeReadPrefix = "OME:";	// Adding prefix to use read only
									xmlNamespaceManager.AddNamespace("OME", entry.Value);
									break;
								}
							}
							if (omeWritePrefix == null)
							{
								// Check should never be reachable when filles are created by our software
								throw new NotSupportedException("This fileformat is not supported");
							}
						}
						else
						{
							// Example: xmlns:OME="..." on the root gives the write prefix "OME"
							// and the read prefix "OME:".
							omeReadPrefix = omeWritePrefix + ':';
						}

						// Парсим корневой элемент ome
						XmlElement xmlOme = xmlDocument.DocumentElement;
						if (xmlOme == null)
						{
							xmlOme = xmlDocument.CreateElement
								("OME", xmlNamespaceManager.LookupNamespace(omeWritePrefix));
							xmlDocument.AppendChild(xmlOme);
						}

						// Parse image element
						xmlImage = xmlOme.SelectSingleNode(omeReadPrefix + "Image", xmlNamespaceManager) as XmlElement;
						if (xmlImage == null)
						{
							xmlImage = xmlDocument.CreateElement(omeWritePrefix, "Image",
							xmlNamespaceManager.LookupNamespace(omeWritePrefix));
							xmlOme.AppendChild(xmlImage);
						}
						// GetAttribute returns an empty string, not null, when Name is absent.
						name = xmlImage.GetAttribute("Name");
                        
                        // Parse descriptio element
                        xmlDescription = xmlImage.SelectSingleNode(omeReadPrefix + "Description", xmlNamespaceManager) as XmlElement;
						// Only the first matching Description child is used. When none exists, one
						// is appended and the description is reset to empty, so the setter always
						// has an element to update.
						if (xmlDescription == null)
						{
							xmlDescription = xmlDocument.CreateElement(omeWritePrefix, "Description",
									xmlNamespaceManager.LookupNamespace(omeWritePrefix));
							xmlImage.AppendChild(xmlDescription);
							description = string.Empty;
						}
						else
						{
							description = xmlDescription.InnerText;
						}

                        // Parse acquired date element
                        xmlTimestamp = xmlImage.SelectSingleNode(omeReadPrefix + "AcquiredDate", xmlNamespaceManager) as XmlElement;
						// When AcquiredDate is missing, the field gets the current time, but the
						// new element stays empty until the Timestamp setter writes to it.
						if (xmlTimestamp == null)
						{
							xmlTimestamp = xmlDocument.CreateElement(omeWritePrefix, "AcquiredDate",
							xmlNamespaceManager.LookupNamespace(omeWritePrefix));

							xmlImage.AppendChild(xmlTimestamp);
							timestamp = DateTime.Now;
						}
						else
						{
							// Malformed text throws here and ends up as InvalidDataException
							// through the catch.
							timestamp = DateTime.Parse(xmlTimestamp.InnerText);
						}

                        // Parse pixels element
                        XmlElement xmlPixels = xmlImage.SelectSingleNode(omeReadPrefix + "Pixels", xmlNamespaceManager) as XmlElement;
						// An existing Pixels element keeps its own ID. A newly created one gets no
						// ID attribute, unlike the "Pixels:0" that the constructor sets.
						if (xmlPixels == null)
						{
							xmlPixels = xmlDocument.CreateElement(omeWritePrefix, "Pixels",
								xmlNamespaceManager.LookupNamespace(omeWritePrefix));
							xmlImage.AppendChild(xmlPixels);

						}

						Pixels = new Pixels(xmlDocument, xmlNamespaceManager, xmlPixels, omeReadPrefix, omeWritePrefix);
					}
				}
			}
			catch (Exception ex)
			{
				throw new InvalidDataException("Invalid definition file.", ex);
			}
		}

		/// <summary>
		/// The extension is compared in lower case and must be .tif or .tiff; anything else throws
		/// a plain Exception before decoding. OnLoad caching keeps the frames usable after the
		/// using block closes the file.
		/// </summary>
		public void Read(string filePath)
		{
			using (Stream stream = new FileStream(filePath,
				FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				TiffBitmapDecoder decoder;
				string extension = System.IO.Path.GetExtension(filePath).ToLower();
				if (extension == ".tif" || extension == ".tiff")
				{
					decoder = new TiffBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat,
						BitmapCacheOption.OnLoad);
				}
				else
				{
					throw new Exception("Unknown image format.");
				}

				BitmapMetadata metadata = (BitmapMetadata)decoder.Frames[0].Metadata;
				// Metadata is taken only from the first frame's Title, the image description where
				// Write and AppendToTiff store it; the later frames carry only pixels.
				string xmlString = metadata.Title;

				// If the first frame has no Title, null is passed here, and the failure surfaces
				// as InvalidDataException.
				InitializeFromXmlString(xmlString);

				//Заполняем плоскости данными из tiff
				for (int i = 0;
				         i < decoder.Frames.Count;
				         i++)
				{
					BitmapSource bitmapFrame = decoder.Frames[i];
					// Frame i fills plane i, and frames beyond the planes described in the XML get
					// new planes. Example: XML with 2 planes and a 3-frame file reuses planes 0
					// and 1, and frame 2 triggers AddPlane.
					if (Pixels.Planes.Count <= i)
					{
						Pixels.AddPlane();
					}
					Pixels.Planes[i].BitmapSource = bitmapFrame;
				}

				Pixels.UpdatePlanesOrdering();
			}
		}

		/// <summary>
		/// Writes an uncompressed multi-page TIFF with one frame per plane, in Planes order. At
		/// least one plane with a bitmap is required. FileMode.Create overwrites an existing file.
		/// </summary>
		public void Write(string filePath)
		{
			TiffBitmapEncoder encoder = new TiffBitmapEncoder();
			encoder.Compression = TiffCompressOption.None;
			BitmapMetadata metadata = new BitmapMetadata("tiff");
			//Заносим xml-описание в свойство Title первого кадра
			string xmlString = WriteToXmlString();
			metadata.Title = xmlString;
			// Only the first frame carries the XML, which is where Read looks for it. Later frames
			// use the plane bitmaps directly, without metadata.
			BitmapSource bitmapSource = Pixels.Planes[0].BitmapSource.Clone();
			encoder.Frames.Add(BitmapFrame.Create(bitmapSource, null, metadata, null));
			for (int i = 1; i < Pixels.Planes.Count; i++)
			{
				Plane plane = Pixels.Planes[i];
				encoder.Frames.Add(BitmapFrame.Create(plane.BitmapSource, null, null, null));
			}
			using (Stream stream = new FileStream(filePath, FileMode.Create))
			{
				encoder.Save(stream);
			}
		}

        /// <summary>
        /// Stores the same XML in the IMAGEDESCRIPTION tag of the given LibTiff object's current
        /// directory. Writing pixels and the directory itself is left to the caller.
        /// </summary>
        public void AppendToTiff(BitMiracle.LibTiff.Classic.Tiff tiff)
        {
            string xmlString = WriteToXmlString();
            tiff.SetField(BitMiracle.LibTiff.Classic.TiffTag.IMAGEDESCRIPTION, xmlString);
		}

		/// <summary>
		/// StringWriter whose Encoding property reports UTF-8, used by WriteToXmlString.
		/// </summary>
		private class Utf8StringWriter : StringWriter
		{
			public override Encoding Encoding
			{
				get
				{
					return Encoding.UTF8;
				}
			}
		}
	}
}
