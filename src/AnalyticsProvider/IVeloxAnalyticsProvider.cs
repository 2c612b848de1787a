using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;

namespace Maps.Plugin.Velox.Plugin.AnalyticsProvider
{
    /// <summary>
    /// Velox as Maps' analytics provider.
    /// </summary>
    public interface IVeloxAnalyticsProvider : IAnalyticsProvider
    {
    }
}
