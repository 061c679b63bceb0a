/*
 * Tests for service lookup, image-metadata routing, the microscope installation check and
 * file-name validation. MapsServices is configured statically through SetLocationProvider, so the
 * first test changes state held by that class. MetadataService is tested with two TextProvider
 * instances whose prefixes show which provider answered each call and in what order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Maps.Common.Installation;
using Maps.Common.Services;
using Maps.Common.Services.Metadata;
using Maps.Common.Services.Metadata.Interfaces;
using Maps.Common.Services.ServiceContainer;
using Rendario.Applications.Common.Utils;
using Xunit;

namespace Maps.Common.Tests
{
    public class ServicesTests
    {
        private interface IGreeter { string Name { get; } }

        private class Greeter : IGreeter
        {
            public string Name { get; set; }
        }

        /// <summary>
        /// Serves only string metadata and tags every value with its prefix.
        /// </summary>
        private class TextProvider : IImageMetadataProvider
        {
            private readonly string prefix;

            public TextProvider(string prefix) { this.prefix = prefix; }

            public bool CanServe(Type metadataType) => metadataType == typeof(string);

            /// <summary>
            /// The result is the prefix plus the stream length, so "a:" with a 3-byte stream gives
            /// "a:3". The cast goes through object because T cannot be cast from string directly.
            /// </summary>
            public T GetMetadata<T>(Stream inputStream) where T : class => (T)(object)(prefix + inputStream.Length);

            public void SetMetadata<T>(Stream targetStream, T metaData) where T : class
            {
                var bytes = System.Text.Encoding.ASCII.GetBytes(prefix + metaData);
                targetStream.Write(bytes, 0, bytes.Length);
            }

            public IEnumerable<KeyValuePair<string, string>> GetAllImageMetadata(Stream inputStream)
            {
                // Yields one pair keyed by the prefix, so the combined keys list every provider
                // that was asked.
                yield return new KeyValuePair<string, string>(prefix, "x");
            }
        }

        [Fact]
        public void MapsServicesFindsRegisteredServicesByInterface()
        {
            var container = new ServiceContainer();
            container.AddService(new Greeter { Name = "first" });
            container.AddService(new Greeter { Name = "second" });
            MapsServices.SetLocationProvider(() => container);

            Assert.Equal("first", MapsServices.GetService<IGreeter>().Name);
            // Both greeters are returned in the order they were added.
            Assert.Equal(new[] { "first", "second" }, MapsServices.GetServices<IGreeter>().Select(g => g.Name));
            // Lookup by the concrete class Greeter is expected to find nothing, though the
            // container holds Greeter instances.
            Assert.Null(MapsServices.GetService<Greeter>());
            // A type with no registrations gives an empty sequence, not null.
            Assert.Empty(MapsServices.GetServices<IDisposable>());
        }

        [Fact]
        public void MetadataServiceRoutesToTheFirstProviderThatServesTheType()
        {
            var service = new MetadataService();
            service.AddProvider(new TextProvider("a:"));
            service.AddProvider(new TextProvider("b:"));

            // Both providers serve string; "a:3" shows the first one added wins, and 3 is the
            // stream length.
            Assert.Equal("a:3", service.GetImageMetadata<string>(new MemoryStream(new byte[3])));
            // No provider serves Uri, so the result is null.
            Assert.Null(service.GetImageMetadata<Uri>(new MemoryStream()));
            var written = new MemoryStream();
            service.SetImageMetadata(written, "v");
            Assert.Equal("a:v", System.Text.Encoding.ASCII.GetString(written.ToArray()));
            // Unlike single lookups, enumeration collects pairs from every provider in order.
            Assert.Equal(new[] { "a:", "b:" }, service.GetAllImageMetadata(new MemoryStream()).Select(p => p.Key));
        }

        [Fact]
        public void InstallationCheckFindsNoMicroscopeHere()
        {
            var validator = new PluginInstallationValidator(new TemInstallationResolver());
            bool ranOnMicroscope = false, ranElsewhere = false;

            validator.WhenIsMicroscopePc(() => ranOnMicroscope = true);
            validator.WhenIsNotMicroscopePc(() => ranElsewhere = true);

            // The test expects the machine running it not to be a microscope PC, so only the other
            // callback runs.
            Assert.False(validator.IsMicroscopePc());
            Assert.False(ranOnMicroscope);
            Assert.True(ranElsewhere);
        }

        [Fact]
        public void FileNameHelperRejectsEmptyAndInvalidNames()
        {
            // A valid name returns false with an empty message.
            Assert.False(FileNameHelper.IsInvalid("project 1", "Name", out var message));
            Assert.Equal(string.Empty, message);
            // A name of only whitespace counts as empty.
            Assert.True(FileNameHelper.IsInvalid("  ", "Name", out message));
            Assert.Equal("Name cannot be empty", message);
            Assert.True(FileNameHelper.IsInvalid("a/b", "Name", out message));
            // Only the start is compared, not the list of characters that follows.
            Assert.StartsWith("Name cannot contain any of these characters: ", message);
            Assert.True(FileNameHelper.IsNormalized("project", Path.GetTempPath(), out message));
        }
    }
}
