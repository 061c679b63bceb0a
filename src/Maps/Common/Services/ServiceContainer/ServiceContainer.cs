/*
 * Holds service objects indexed by every interface their runtime type implements, so one object
 * registered once can be fetched through any of those interfaces. Lookups by a concrete class type
 * find nothing, since only interfaces are used as keys.
 */
using Maps.Plugins.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Maps.Common.Services.ServiceContainer
{
    public class ServiceContainer : IServiceContainer, IServiceLocator
    {
        private readonly Dictionary<Type, List<object>> servicesByInterface =
            new Dictionary<Type, List<object>>();

        public T GetService<T>() where T : class
        {
            Type interfaceType = typeof(T);

            if (servicesByInterface.ContainsKey(interfaceType))
            {
                // First() cannot fail here, because a list is created only while adding a service
                // to it, so it is never empty. Earlier registrations take precedence.
                return (T)servicesByInterface[interfaceType].First();
            }

            return null;
        }

        public IEnumerable<T> GetServices<T>() where T : class
        {
            Type interfaceType = typeof(T);

            if (servicesByInterface.ContainsKey(interfaceType))
            {
                return servicesByInterface[interfaceType].Cast<T>();
            }

            // An unknown type gives an empty list rather than null, so callers can enumerate the
            // result without checking.
            return new List<T>();
        }

        public void AddService(object service)
        {
            // Passing null throws here; registering the same object twice lists it twice under
            // each interface.
            Type[] interfaceTypes =
                service.GetType().GetInterfaces();

            foreach (Type t in interfaceTypes)
            {
                if (!servicesByInterface.ContainsKey(t))
                {
                    servicesByInterface[t] = new List<object>();
                }

                servicesByInterface[t].Add(service);
            }
        }
    }
}
