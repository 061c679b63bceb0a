/*
 * Static service locator: GetService and GetServices ask whichever container the location provider
 * returns, which by default is one ServiceContainer created with the class.
 */
using System;
using System.Collections.Generic;
using Maps.Common.Services.ServiceContainer;

namespace Maps.Common.Services
{
    public static class MapsServices
    {
        private static IServiceContainer serviceContainer = new ServiceContainer.ServiceContainer();

        private static Func<IServiceContainer> locationProvider = () => serviceContainer;

        public static IServiceContainer Current
        {
            get { return locationProvider(); }
        }

        public static T GetService<T>()
            where T : class
        {
            return Current.GetService<T>();
        }

        public static IEnumerable<T> GetServices<T>()
            where T : class
        {
            return Current.GetServices<T>();
        }

        /// <summary>
        /// The provider is invoked on every lookup, so a replacement applies to the next call;
        /// passing null makes Current throw NullReferenceException.
        /// </summary>
        public static void SetLocationProvider(Func<IServiceContainer> locationProvider)
        {
            MapsServices.locationProvider = locationProvider;
        }
    }
}
