using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Media3D;
using Rendario.Applications.Common.Services.PerformanceLoggingService;
using Maps.Common.Services;
using Maps.Common.Services.Logging;

namespace Maps.Plugin.Velox.Plugin.Properties
{
    /// <summary>
    /// Contains methods for creating performance logs.
    /// </summary>
    internal static class Performance
    {
        #region Properties

        /// <summary>
        /// Returns the performance logging service.
        /// </summary>
        private static IPerformanceLoggingService PerformanceLoggingService =>
            MapsServices.GetService<IPerformanceLoggingService>();

        #endregion
        #region Methods

        /// <summary>
        /// Logs performance information.
        /// </summary>
        /// <param name="tag">The tag identifying the log entry.</param>
        /// <param name="param">Additional information values.</param>
        /// <returns>The created performance log to be used to stop the measurement. </returns>
        public static IPerformanceLog Log(string tag, params string[] param)
        {
            // The service is looked up on every call, not cached, so it must be registered before
            // the first log. Every entry is attributed to Originator.Plugins.
            return PerformanceLoggingService.Log(tag, Originator.Plugins, param);
        }

        #endregion
    }
}
