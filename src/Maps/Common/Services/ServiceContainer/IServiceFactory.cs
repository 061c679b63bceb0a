/*
 * Declares generic lookups that return one service, or a sequence of services, of reference type
 * T.
 */
using System.Collections.Generic;

namespace Maps.Common.Services.ServiceContainer
{
    public interface IServiceFactory
    {
        T GetService<T>() where T : class;

        IEnumerable<T> GetServices<T>() where T : class;
    }
}
