/*
 * Sends the plug-in's info, warning and error messages to the mixed logging service, with
 * VeloxPlugin as source; while no service is found, each call does nothing.
 */
using System;
using Maps.LoggingService;

namespace Maps.Plugin.Velox.Plugin.Services
{
    /// <summary>
    /// Writes the plugin's log entries to Maps' logging service.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Looked up on each access, not cached, so a service registered later is still picked up.
        /// </summary>
        private static IMixedLoggingService LoggingService => VeloxPluginServices.Get<IMixedLoggingService>();

        public static void Info(string message)
        {
            LoggingService?.LogInfo(typeof(VeloxPlugin), message);
        }

        public static void Warning(string message)
        {
            LoggingService?.LogWarning(typeof(VeloxPlugin), message);
        }

        public static void Error(string message, Exception exception = null)
        {
            LoggingService?.LogError(typeof(VeloxPlugin), message, exception);
        }
    }
}
