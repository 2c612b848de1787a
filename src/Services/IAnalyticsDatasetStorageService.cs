/*
 * Contract for finding where a tile layer's analytics data is stored, given the project
 * configuration.
 */
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugin.Velox.Plugin.Services
{
    public interface IAnalyticsDatasetStorageService
    {
        string GetDataLocationForTileLayer(ITileLayer tileLayer, IConfigurationProvider projectConfigurationProvider);
    }
}
