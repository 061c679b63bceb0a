/*
 * Service locator that can also have service instances added at run time.
 */
using Maps.Plugins.Interfaces;

namespace Maps.Common.Services.ServiceContainer
{
    public interface IServiceContainer : IServiceLocator
    {
        void AddService(object service);
    }
}
