/*
 * Checks the serializer wrappers in Utils: a sample object with a WPF matrix survives an XML round
 * trip, a null graph is rejected, binary data written by BinarySerializer can still be read
 * through a fallback, and XML elements the contract does not declare are kept in extension data.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Maps.Common.Utils;
using Rendario.Applications.Common;
using Xunit;
using Media = System.Windows.Media;

namespace Maps.Common.Tests
{
    public class SerializationTests
    {
        [DataContract]
        public class Sample : IExtensibleDataObject
        {
            [DataMember] public string Name { get; set; }
            [DataMember] public decimal Amount { get; set; }
            [DataMember] public SerializableMatrix Transform { get; set; }
            /// <summary>
            /// Holds elements the contract does not declare, such as Extra in the third test.
            /// </summary>
            public ExtensionDataObject ExtensionData { get; set; }
        }

        [Serializable]
        public class OldSample
        {
            public string Name;
        }

        [Fact]
        public void DataContractRoundTripKeepsValuesAndMatrix()
        {
            var stream = new MemoryStream();
            var matrix = new Media.Matrix(1.5, 0.25, -0.25, 2, 10.125, -3);
            Utils.DataContractSerializer.Serialize(stream, new Sample { Name = "tile", Amount = 1.25m, Transform = matrix }, humanReadable: true);
            // Deserialize reads from the current position, so without this rewind it would start
            // after the written data.
            stream.Position = 0;

            var back = Utils.DataContractSerializer.Deserialize<Sample>(stream);

            Assert.Equal("tile", back.Name);
            Assert.Equal(1.25m, back.Amount);
            // The matrix is read back as SerializableMatrix and cast, so fractional and negative
            // components must all survive.
            Assert.Equal(matrix, (Media.Matrix)back.Transform);
            Assert.Throws<ArgumentNullException>(() => Utils.DataContractSerializer.Serialize(new MemoryStream(), null));
        }

        [Fact]
        public void BinaryDataIsReadThroughTheFallback()
        {
            var stream = new MemoryStream();
#pragma warning disable 618
            BinarySerializer.Serialize(stream, new OldSample { Name = "old" });
#pragma warning restore 618
            stream.Position = 0;

            Assert.Equal("old", Utils.DataContractSerializer.DeserializeWithBinaryFallback<OldSample>(stream).Name);
        }

        [Fact]
        public void UnknownMembersAreReadFromTheExtensionData()
        {
            // Elements are in alphabetical order, the default data-contract member order; Extra
            // matches no member of Sample.
            var xml = "<SerializationTests.Sample xmlns=\"http://schemas.datacontract.org/2004/07/Maps.Common.Tests\">"
                + "<Amount>3</Amount><Extra>kept</Extra><Name>n</Name></SerializationTests.Sample>";
            var sample = Utils.DataContractSerializer.Deserialize<Sample>(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml)));

            Assert.Equal("kept", ExtensionDataObjectHelper.GetMemberValue(sample.ExtensionData, "Extra"));
            // A member that is absent is expected to give null, not an exception.
            Assert.Null(ExtensionDataObjectHelper.GetMemberValue(sample.ExtensionData, "Missing"));
        }
    }
}
