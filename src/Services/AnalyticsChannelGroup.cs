/*
 * Immutable pair of display name and guid that identifies an analytics channel group, both set
 * once in the constructor.
 */
using System;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;

namespace Maps.Plugin.Velox.Plugin.Services
{
    public class AnalyticsChannelGroup : IAnalyticsChannelGroup
    {
        public AnalyticsChannelGroup(string name, Guid guid)
        {
            DisplayName = name;
            Guid = guid;
        }

        public string DisplayName { get; }

        public Guid Guid { get; }
    }
}
