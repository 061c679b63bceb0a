// Stand-in for the outside plug-in interface assembly Maps.Plugins.Interfaces: a layer of tiles
// in the host program.
namespace Maps.Plugins.Interfaces
{
    public interface ITileLayer
    {
    }
}
