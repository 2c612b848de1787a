/*
 * Contract for creating, saving, reading and checking analytics templates keyed by a maps template
 * id; create and save take the dataset that supplies the template content.
 */
using System;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;

namespace Maps.Plugin.Velox.Plugin.Services
{
    public interface ITemplateService
    {
        IAnalyticsTemplate CreateTemplate(Guid mapsTemplateId, IAnalyticsDataset analyticsDataset);
        void SaveTemplate(Guid mapsTemplateId, IAnalyticsDataset analyticsDataset);
        IAnalyticsTemplate GetTemplate(Guid mapsTemplateId);
        bool HasTemplate(Guid mapsTemplateId);
    }
}
