/*
 * Keeps per-layer analytics data in a tile-layer cache scoped to this plugin's guid, and resets or
 * copies the matching analytics datasets as layers change. Layer removal and tile layer reset
 * events both lead to RemoveLayerData. The visible layer properties service is not a constructor
 * argument: it has to arrive through InjectMessyDependency before OnExportLayer runs, because
 * export reads it.
 */
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.TileLayer.LayerData;
using Maps.Plugins.Services;
using Maps.Plugins.Services.AnalyticsService;
using Maps.Plugins.Services.Layers.DataCache;
using System;

namespace Maps.Plugin.Velox.Plugin.Services
{

    public class AnalyticsLayerDataService : IAnalyticsLayerDataService
    {
        private readonly TileLayerDataCache<AnalyticsLayerData> analyticsLayerDataCache;
        private readonly IAnalyticsService analyticsService;
        /// <summary>
        /// Not readonly because it is supplied after construction; null until InjectMessyDependency
        /// is called.
        /// </summary>
        private IAnalyticsVisibleLayerPropertiesService analyticsVisibleLayerPropertiesService;
        private readonly IConfigurationProvider configurationProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="AnalyticsLayerDataService"/> class.
        /// </summary>
        /// <param name="serviceLocator">Services locator.</param>
        /// <param name="layersManagerService">Layers manager.</param>
        /// <exception cref="ArgumentNullException">Argument is null.</exception>
        public AnalyticsLayerDataService(IServiceLocator serviceLocator,
            ILayersManagerService layersManagerService,
            IAnalyticsService analyticsService,
            IConfigurationProvider configurationProvider)
        {
            this.analyticsService = analyticsService;
            this.configurationProvider = configurationProvider;
            this.analyticsLayerDataCache = new TileLayerDataCache<AnalyticsLayerData>(PluginGuidHolder.Guid, serviceLocator);

            // required for missing tilefiles recalculation after deleting reducedtilefiles
            layersManagerService.TileLayerReset += LayersManagerService_TileLayerReset;

            // required because of clearing analytics dataset directory after layer deletion
            layersManagerService.LayerRemoved += LayersManagerService_TileLayerRemoved;
        }

        /// <summary>
        /// Breaks the construction cycle with the visible layer properties service, which itself
        /// takes this service; a second call replaces the earlier value.
        /// </summary>
        public void InjectMessyDependency(IAnalyticsVisibleLayerPropertiesService analyticsVisibleLayerPropertiesService)
        {
            this.analyticsVisibleLayerPropertiesService = analyticsVisibleLayerPropertiesService;
        }

        private void LayersManagerService_TileLayerRemoved(object sender, LayerEventArgs e)
        {
            // LayerRemoved is raised for every kind of layer, so only tile layers are cleaned up.
            if (e.Layer is ITileLayer)
            {
                this.RemoveLayerData(e.Layer);
            }
        }

        private void LayersManagerService_TileLayerReset(object sender, TileLayerEventArgs e)
        {
            this.RemoveLayerData(e.TileLayer);
        }

        private void RemoveLayerData(ILayer analyticsTileLayer)
        {
            if (!this.analyticsService.IsAvailable)
            {
                return;
            }

            // A layer with no cached analytics data has no dataset of this plugin to reset, so it
            // is skipped.
            if (this.GetLayerData(analyticsTileLayer) == null)
            {
                return;
            }

            // Reset runs only when the current provider returns a dataset for the layer; a null
            // dataset is ignored.
            this.analyticsService.Current.GetDataset(analyticsTileLayer, configurationProvider)?.Reset();
        }

        /// <summary>
        /// Get the analytics data for the layer.
        /// </summary>
        /// <param name="analyticsTileLayer">Analytics layer.</param>
        /// <returns>Analytics data.</returns>
        /// <exception cref="ArgumentNullException">Argument is null.</exception>
        public IAnalyticsLayerData GetLayerData(ILayer analyticsTileLayer)
        {
            return analyticsLayerDataCache.GetParameters(analyticsTileLayer);
        }

        /// <summary>
        /// Create analytics data for the layer, if there is none; otherwise do nothing.
        /// </summary>
        /// <param name="analyticsTileLayer">Analytics layer.</param>
        /// <returns>Analytics data.</returns>
        /// <exception cref="ArgumentNullException">Argument is null.</exception>
        public IAnalyticsLayerData CreateLayerData(ILayer analyticsTileLayer)
        {
            // The plain lookup runs first, so existing data is returned unchanged and
            // GetOrCreateParameters is only reached when nothing is cached.
            IAnalyticsLayerData data = analyticsLayerDataCache.GetParameters(analyticsTileLayer);
            if (data == null)
            {
                data = analyticsLayerDataCache.GetOrCreateParameters(analyticsTileLayer);
            }

            return data;
        }

        public void OnExportLayer(ITileLayer sourceTileLayer, ITileLayer targetTileLayer, IConfigurationProvider targetProjectConfigurationProvider)
        {
            // Export does nothing when analytics is unavailable or the source layer has no
            // analytics data.
            if (!analyticsService.IsAvailable)
            {
                return;
            }

            var sourceLayerData = GetLayerData(sourceTileLayer);
            if (sourceLayerData == null)
            {
                return;
            }

            // A new object is filled through CopyFrom instead of storing the source layer's cached
            // object in the target project.
            var analyticsLayerData = new AnalyticsLayerData();
            analyticsLayerData.CopyFrom(sourceLayerData);

            var sourceDataset = sourceTileLayer.GetAnalyticsDataset();
            // The target dataset is resolved against the target project's configuration and filled
            // from the source before its Id is read below.
            var targetDataset = targetTileLayer.GetAnalyticsDataset(targetProjectConfigurationProvider);
            targetDataset.Copy(sourceDataset);

            analyticsLayerData.FdiDatasetId = targetDataset.Id;
            // Copying visible layer properties needs InjectMessyDependency to have run first.
            analyticsLayerData.AnalyticsVisibleLayerProperties = analyticsVisibleLayerPropertiesService.CopyAnalyticsProperties(sourceTileLayer, targetTileLayer);
            
            targetProjectConfigurationProvider.StoreLayerData(PluginGuidHolder.Guid, targetTileLayer, analyticsLayerData);
        }
    }
}
