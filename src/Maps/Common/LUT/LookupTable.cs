/*
 * Holds a named color lookup table: an entry count and an index-to-color map, each stored exactly
 * as passed to the constructor.
 */
using Maps.Plugins.Interfaces;
using System.Collections.Generic;
using System.Windows.Media;

namespace Maps.Common.LUT
{
    public class LookupTable : ILookupTable
    {
        public string Name { get; }
        public int Length { get; }

        public IDictionary<int, Color> Table { get; }

        public LookupTable( string name, int length, IDictionary<int, Color> table )
        {
            Name = name;
            Length = length;
            Table = table;
        }
    }
}
