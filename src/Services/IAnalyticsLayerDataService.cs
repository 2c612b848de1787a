using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.TileLayer.LayerData;

namespace Maps.Plugin.Velox.Plugin.Services
{
    public interface IAnalyticsLayerDataService
    {
        /// <summary>
        /// Callers treat a null result as "layer has no analytics data".
        /// </summary>
        IAnalyticsLayerData GetLayerData(ILayer analyticsTileLayer);

        /// <summary>
        /// Creates and assigns a new AnalyticsLayerData to the given layer
        /// </summary>
        /// <param name="analyticsTileLayer"></param>
        /// <returns></returns>
        IAnalyticsLayerData CreateLayerData(ILayer analyticsTileLayer);

        /// <summary>
        /// Handles the tile-layer side of an export; non-tile layers are handled by the visible
        /// layer properties service.
        /// </summary>
        void OnExportLayer(ITileLayer sourceTileLayer, ITileLayer targetTileLayer, IConfigurationProvider targetProjectConfigurationProvider);
    }
}
