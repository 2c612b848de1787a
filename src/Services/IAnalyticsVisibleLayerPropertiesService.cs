/*
 * Contract for reading and copying the analytics properties attached to multi-channel visible
 * layers and to their individual channels. Each lookup has a Get form and a Try form that returns
 * its result through an out parameter. PropertiesCreated reports newly created properties, while
 * OnExportLayer and CopyAnalyticsProperties carry properties from a source layer to a target.
 */
using System;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.VisibleLayerData;

namespace Maps.Plugin.Velox.Plugin.Services
{
    public interface IAnalyticsVisibleLayerPropertiesService
    {
        IAnalyticsVisibleLayerProperties GetVisibleLayerProperties(IMultiChannelVisibleLayer visibleLayer);
        bool TryGetVisibleLayerProperties(IMultiChannelVisibleLayer visibleLayer, out IAnalyticsVisibleLayerProperties result);

        IAnalyticsChannelProperties GetChannelProperties(IMultiChannelVisibleLayer visibleLayer, Guid channelGuid);
        bool TryGetChannelProperties(IMultiChannelVisibleLayer visibleLayer, Guid channelGuid, out IAnalyticsChannelProperties result);
        event EventHandler<PropertiesCreatedEventArgs> PropertiesCreated;
        void OnExportLayer(IMultiChannelVisibleLayer sourceVisibleLayer, IMultiChannelVisibleLayer targetVisibleLayer, IConfigurationProvider targetProjectConfigurationProvider);
        IAnalyticsVisibleLayerProperties CopyAnalyticsProperties(IMultiChannelVisibleLayer sourceTileLayer, IMultiChannelVisibleLayer targetTileLayer);
    }
}
