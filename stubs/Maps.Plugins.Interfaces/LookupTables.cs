// Stand-in for the outside plug-in interface assembly Maps.Plugins.Interfaces: colour look-up
// tables and the image analyzers that plug-ins offer.
using System.Collections.Generic;
using System.Windows.Media;

namespace Maps.Plugins.Interfaces
{
    public interface ILookupTable
    {
        string Name { get; }

        int Length { get; }

        IDictionary<int, Color> Table { get; }
    }

    public interface ILookupTableService
    {
        ILookupTable GetLookupTable(string lutName);
    }

    public interface IImageAnalyzer
    {
    }
}
