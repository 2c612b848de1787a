/*
 * Gives static access to a plugin service locator. Current calls the provider set through
 * SetLocationProvider on every access, or falls back to one shared ServiceLocator. Register, Get
 * and InitializeServices forward to Current, so registrations stay on whichever locator was
 * current when they were made.
 */
using System;
using Maps.Plugins.Services.ServiceLocator;
using Maps.Plugins.Interfaces.Services.ServiceLocator;

namespace Maps.Plugin.Velox.Plugin.Services
{
    public static class VeloxPluginServices
    {
        private static Func<IPluginsServiceLocator> locationProvider;
        private static readonly IPluginsServiceLocator DefaultProvider = new ServiceLocator();

        public static IPluginsServiceLocator Current
        {
            get
            {
                // The provider is invoked on every access and can return a different locator each
                // time. Passing null to SetLocationProvider restores the default.
                if (locationProvider != null)
                {
                    return locationProvider();
                }
                else
                {
                    return DefaultProvider;
                }
            }
        }

        public static void SetLocationProvider(Func<IPluginsServiceLocator> locationProvider)
        {
            VeloxPluginServices.locationProvider = locationProvider;
        }

        public static void Register<T>(Func<object> serviceCreator)
        where T : class
        {
            Current.RegisterService<T>(serviceCreator);
        }

        public static T Get<T>()
        where T : class
        {
            return Current.GetService<T>();
        }

        public static void InitializeServices()
        {
            Current.InitializeServices();
        }
    }
}
