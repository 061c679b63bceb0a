// Stand-in for the metadata values of the Bio-Formats bridge: one metadata entry's text values,
// read as numbers in the invariant culture.
using System.Globalization;

namespace Maps.Common.Utils.BioFormats
{
    public class BioFormatMetadata
    {
        private readonly string[] values;

        public BioFormatMetadata(params string[] values)
        {
            this.values = values;
        }

        public string this[int index] => values[index];

        public bool TryParseInt(out int value) => int.TryParse(ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

        public bool TryParseLong(out long value) => long.TryParse(ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

        public bool TryParseDouble(out double value) => double.TryParse(ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        public override string ToString() => string.Join(" ", values);
    }
}
