// Stand-in for the maker's Rendario.Imaging assembly: image file reading. ImageFileReader loads
// what GDI+ can read; TiffFileReader looks for the private data tags in a TIFF's first directory.
using System;
using System.Drawing;
using System.IO;

namespace Rendario.Imaging.IO
{
    public static class ImageFileReader
    {
        public static RawImage Load(string path)
        {
            using (var bitmap = new Bitmap(path))
            {
                return new RawImage(bitmap);
            }
        }
    }

    public class TiffFileReader : IDisposable
    {
        private const int XtPrivateDataTag = 34682;
        private const int XmlPrivateDataTag = 34683;

        public TiffFileReader(string filename)
        {
            using (var reader = new BinaryReader(File.OpenRead(filename)))
            {
                var order = reader.ReadBytes(2);
                bool little = order[0] == 'I' && order[1] == 'I';
                if (!little && !(order[0] == 'M' && order[1] == 'M'))
                {
                    throw new InvalidDataException("Not a TIFF file: " + filename);
                }
                int Read16() { var b = reader.ReadBytes(2); return little ? b[0] | b[1] << 8 : b[1] | b[0] << 8; }
                long Read32() { var b = reader.ReadBytes(4); return little ? (uint)(b[0] | b[1] << 8 | b[2] << 16 | b[3] << 24) : (uint)(b[3] | b[2] << 8 | b[1] << 16 | b[0] << 24); }
                if (Read16() != 42)
                {
                    throw new InvalidDataException("Not a classic TIFF file: " + filename);
                }
                reader.BaseStream.Seek(Read32(), SeekOrigin.Begin);
                int entries = Read16();
                for (int i = 0; i < entries; i++)
                {
                    int tag = Read16();
                    HasRendarioXtPrivateData |= tag == XtPrivateDataTag;
                    HasRendarioXmlPrivateData |= tag == XmlPrivateDataTag;
                    reader.ReadBytes(10);
                }
            }
        }

        public bool HasRendarioXtPrivateData { get; }

        public bool HasRendarioXmlPrivateData { get; }

        public void Dispose()
        {
        }
    }
}
