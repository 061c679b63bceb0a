/*
 * Reads color lookup tables from XML files embedded in this assembly and serves them by name,
 * either directly or as WPF gradient brushes. The constructor starts AddAlrinorLUTs on the thread
 * pool. That method holds the lock while ReadAlrinorLUT parses each matching resource into the
 * shared dictionary. GetLookupTable waits for that task and then reads under the same lock.
 * CreateGradientBrush fetches its table through GetLookupTable, so an early call blocks until
 * loading ends.
 */
using Maps.Plugins.Interfaces;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Media;
using System.Xml;
using System.Threading.Tasks;

namespace Maps.Common.LUT
{
    /// <summary>
    /// Loads every embedded Alrinor lookup table on a background task. A lookup first waits for
    /// that task to end, so it never answers before the load has ended.
    /// </summary>
    public class LookupTableService : ILookupTableService
    {
        private readonly Dictionary<string, ILookupTable> lookUpTables = new Dictionary<string, ILookupTable>();
        /// <summary>
        /// Held by AddAlrinorLUTs for the whole load and by GetLookupTable for each read, so no
        /// read overlaps a write to the dictionary.
        /// </summary>
        private readonly object lutInitializationLockObject = new object();
        private readonly Task loadingTask;

        public LookupTableService()
        {
            // An exception thrown while loading is not observed; the tables added before it stay,
            // and the rest are missing.
            loadingTask = AddAlrinorLUTsAsync();
        }

        /// <summary>
        /// Returns null when no table has that name. A null name makes Dictionary.TryGetValue throw
        /// ArgumentNullException, which is why CreateGradientBrush checks for null first.
        /// </summary>
        public ILookupTable GetLookupTable( string lutName )
        {
            // WaitAny does not throw when the load failed.
            Task.WaitAny( loadingTask );
            lock ( lutInitializationLockObject )
            {
                lookUpTables.TryGetValue( lutName, out var result );
                return result;
            }
        }

        public string CreateAlrinorLUTName( string lutName, int resolution )
        {
            // For example, ("Fire", 8) gives "Alrinor_Fire_8Bit".
            return string.Format( "Alrinor_{0}_{1}Bit", lutName, resolution );
        }

        /// <summary>
        /// Samples at most 256 evenly spaced table entries into gradient stops running from
        /// minOffset toward maxOffset. A null name or an unknown table gives null instead of a
        /// brush.
        /// </summary>
        public LinearGradientBrush CreateGradientBrush( string lutName, double minOffset = 0, double maxOffset = 1 )
        {
            ILookupTable lut = null;
            var gradientStopCount = 256;

            if ( lutName != null )
            {
                lut = GetLookupTable( lutName );
            }

            if ( lut is null )
            {
                return null;
            }

            var result = new LinearGradientBrush();

            int lutLength;
            double conversionRatio;
            // Tables of 256 entries or fewer give one stop per entry, and larger ones are stepped
            // through. For 1024 entries the ratio is 4.0, so the stops read entries 0, 4, 8 and so
            // on up to 1020.
            if ( gradientStopCount >= lut.Length )
            {
                lutLength = lut.Length;
                conversionRatio = 1.0;
            }
            else
            {
                lutLength = gradientStopCount;
                conversionRatio = lut.Length / ( (double) gradientStopCount );
            }

            double lutPosition = 0;
            double offset = minOffset;
            // Stops are one increment apart from minOffset, so with offsets 0 to 1 and 256 stops
            // the last sits at 255/256. A zero-length table adds no stops.
            double offsetIncrement = ( maxOffset - minOffset ) / ( (double) lutLength );
            for ( int i = 0; i < lutLength; i++ )
            {
                // The cast truncates the running position into keys 0 to Length-1, as
                // ReadAlrinorLUT builds them. For 300 entries the ratio is 1.171875, and the first
                // indices read are 0, 1, 2, 3, 4, 5, 7.
                result.GradientStops.Add( new GradientStop()
                {
                    Color = lut.Table[ (int) lutPosition ],
                    Offset = offset
                } );

                offset += offsetIncrement;
                lutPosition += conversionRatio;
            }

            return result;
        }

        private Task AddAlrinorLUTsAsync()
        {
            return Task.Run( () => AddAlrinorLUTs() );
        }

        private void AddAlrinorLUTs()
        {
            lock ( lutInitializationLockObject )
            {
                var originalCulture = Thread.CurrentThread.CurrentCulture;
                // byte.Parse in ReadAlrinorLUT uses the current culture, so the pool thread is
                // switched to invariant for the load. The finally block puts it back even when a
                // resource fails to parse.
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

                try
                {
                    var alrinorLutResourceNames = Assembly.GetExecutingAssembly()
                        .GetManifestResourceNames()
                        .Where( res => res.Contains( "Alrinor_LUT_Data" ) );
                    foreach ( var lutDefinitionResourceName in alrinorLutResourceNames )
                    {
                        var lut = ReadAlrinorLUT( lutDefinitionResourceName );
                        // Indexer assignment: a later resource yielding the same name replaces the
                        // earlier one rather than throwing.
                        lookUpTables[ lut.Name ] = lut;
                    }
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = originalCulture;
                }
            }
        }

        /// <summary>
        /// Parses one resource into a table whose keys run 0, 1, 2 in the document order of the
        /// LUTValues/LUTValue elements under the root, with Length equal to the element count.
        /// </summary>
        private ILookupTable ReadAlrinorLUT( string resourceName )
        {
            // The group captures the text between ".LUT" and ".xml" in the resource name. Because
            // of RegexOptions.IgnoreCase, "lut" also matches. If there is no match, group 1 is
            // empty and the name becomes just "Alrinor_".
            var regexString = @"\.{LUT}([^\.]+)\.xml";
            Regex regex = new Regex( regexString, RegexOptions.IgnoreCase );
            Match match = regex.Match( resourceName );

            var lutName = "Alrinor_" + match.Groups[ 1 ].Value.ToString();

            using ( var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream( resourceName ) )
            {
                var lutXmlDocument = new XmlDocument();
                lutXmlDocument.Load( resourceStream );

                var lutNodes = lutXmlDocument.DocumentElement.SelectNodes( "LUTValues/LUTValue" );

                var lut = new Dictionary<int, Color>( lutNodes.Count );

                int i = 0;
                foreach ( XmlNode node in lutNodes )
                {
                    byte r, g, b;
                    // A value outside 0 to 255 throws from byte.Parse, and a missing attribute
                    // throws when .Value is read. Either one stops the rest of the load.
                    r = byte.Parse( node.Attributes[ "R" ].Value );
                    g = byte.Parse( node.Attributes[ "G" ].Value );
                    b = byte.Parse( node.Attributes[ "B" ].Value );
                    var color = Color.FromRgb( r, g, b );
                    lut[ i ] = color;
                    i++;
                }

                resourceStream.Close();

                var result = new LookupTable( lutName, lut.Count, lut );

                return result;
            }
        }
    }
}
