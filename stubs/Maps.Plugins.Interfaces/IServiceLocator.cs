// Stand-in for the outside plug-in interface assembly Maps.Plugins.Interfaces: the service locator
// that the library's ServiceContainer implements.
using System.Collections.Generic;

namespace Maps.Plugins.Interfaces
{
    public interface IServiceLocator
    {
        T GetService<T>() where T : class;

        IEnumerable<T> GetServices<T>() where T : class;
    }
}
