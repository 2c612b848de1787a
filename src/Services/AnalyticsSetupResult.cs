/*
 * Outcome of an analytics provider setup; it defaults to a properly set up provider, with
 * resolution sizes left null.
 */
using Rendario.Types;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;

namespace Maps.Plugin.Velox.Plugin.Services
{
    public class AnalyticsSetupResult : IAnalyticsSetupResult
    {
        public bool IsProviderSetupProperly { get; set; } = true;
        public int? ResolutionWidth { get; set; }
        public int? ResolutionHeight { get; set; }
        public Dwell DwellTime { get; set; }
    }
}
