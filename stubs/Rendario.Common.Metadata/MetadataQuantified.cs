// Stand-in for the maker's Rendario.Common.Metadata assembly: named metadata entries that
// serialize to XML text and back.
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace Rendario.Common.Metadata
{
    [DataContract]
    public class MetadataQuantified
    {
        [DataMember]
        public Dictionary<string, string> Entries { get; set; } = new Dictionary<string, string>();

        public string Serialize()
        {
            using (var stream = new MemoryStream())
            {
                new DataContractSerializer(typeof(MetadataQuantified)).WriteObject(stream, this);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static MetadataQuantified Deserialize(string xml)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                return (MetadataQuantified)new DataContractSerializer(typeof(MetadataQuantified)).ReadObject(stream);
            }
        }
    }
}
