/*
 * Settable pair of display name and file path for one analytics result file; both stay null until
 * assigned.
 */
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;

namespace Maps.Plugin.Velox.Plugin.Services
{
    public class AnalyticsResultFile : IResultFile
    {
        public string Name { get; set; }

        public string File { get; set; }
    }
}
