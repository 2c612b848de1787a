/*
 * Read-only description of one analytics channel: its name, display color, additivity flag, extra
 * metadata and optional owning channel group guid.
 */
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.TileLayer.LayerData;
using Color = System.Windows.Media.Color;

namespace Maps.Plugin.Velox.Plugin.Services
{
    public class AnalyticsChannelMetadata : IAnalyticsChannelMetadata
    {
        public string Name { get; }

        public Color Color { get; }

        public bool IsAdditive { get; }

        public Dictionary<string, object> Metadata { get; }
        
        public Guid? ChannelGroupGuid { get; }

        public AnalyticsChannelMetadata(string name, Color color, bool isAdditive, Dictionary<string, object> metadata, Guid? groupGuid)
        {
            Name = name;
            // Only red, green and blue are kept; FromRgb sets alpha to 255, so a semi-transparent
            // input color becomes fully opaque.
            Color = Color.FromRgb(color.R, color.G, color.B);
            IsAdditive = isAdditive;
            // The caller's dictionary is stored by reference, so later changes to it show through
            // this property.
            Metadata = metadata;
            ChannelGroupGuid = groupGuid;
        }
    }
}
