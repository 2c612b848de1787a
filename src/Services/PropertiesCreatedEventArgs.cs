/*
 * Carries the layer and its newly created analytics properties for the PropertiesCreated event.
 * Also defines Channel, which pairs a channel Id with its analytics metadata. Both types take
 * their values in the constructor and cannot be changed afterwards, because the setters are
 * private or absent.
 */
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.TileLayer.LayerData;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.VisibleLayerData;
using System;

namespace Maps.Plugin.Velox.Plugin.Services
{
    public class PropertiesCreatedEventArgs : EventArgs
    {
        public PropertiesCreatedEventArgs(IMultiChannelVisibleLayer visibleLayer, IAnalyticsVisibleLayerProperties properties)
        {
            VisibleLayer = visibleLayer;
            AnalyticsVisibleLayerProperties = properties;
        }

        public IMultiChannelVisibleLayer VisibleLayer { get; private set; }

        public IAnalyticsVisibleLayerProperties AnalyticsVisibleLayerProperties { get; private set; }
    }

    public class Channel : IChannel
    {
        public Channel(IAnalyticsChannelMetadata channelMetaData, Guid channelId)
        {
            ChannelMetadata = channelMetaData;
            Id = channelId;
        }

        public Guid Id { get; }

        public IAnalyticsChannelMetadata ChannelMetadata { get; }
    }
}
