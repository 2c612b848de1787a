/*
 * Keeps an in-memory list of analytics templates, at most one per template identifier, each filled
 * from a dataset's settings. CreateTemplate always builds a new template and, through
 * AddAndSaveTemplate, replaces any template with the same id. SaveTemplate instead updates an
 * existing template in place, so its Changed subscribers keep receiving notifications, and it
 * creates a template only when none exists. The list lives only as long as the instance.
 */
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Maps.Plugin.Velox.Plugin.Services
{
    public class TemplateService : ITemplateService
    {
        private readonly IList<AnalyticsTemplate> templates;

        public TemplateService()
        {
            templates = new List<AnalyticsTemplate>();
        }

        public IAnalyticsTemplate GetTemplate(Guid mapsTemplateId)
        {
            // Single throws when no template has the id, so call HasTemplate first. Duplicates
            // cannot occur because AddAndSaveTemplate removes any earlier template with the same
            // id.
            return templates.Single(i => i.MapsTemplateId == mapsTemplateId);
        }

        public bool HasTemplate(Guid mapsTemplateId)
        {
            return templates.Any(i => i.MapsTemplateId == mapsTemplateId);
        }

        public IAnalyticsTemplate CreateTemplate(Guid mapsTemplateId, IAnalyticsDataset analyticsDataset)
        {
            var newTemplate = new AnalyticsTemplate
            {
                MapsTemplateId = mapsTemplateId,
                AnalyticsDatasetId = analyticsDataset.Id,
                IsAcquisitionEnabled = analyticsDataset.IsAcquisitionEnabled,
                NanominProcessingRecipe = analyticsDataset.NanominProcessingRecipe,
                SegmentationSettingsName = analyticsDataset.SegmentationSettingsName,
            };

            AddAndSaveTemplate(newTemplate);
            return newTemplate;
        }

        public void SaveTemplate(Guid mapsTemplateId, IAnalyticsDataset analyticsDataset)
        {
            var template = templates.FirstOrDefault(t => t.MapsTemplateId == mapsTemplateId);
            if(template == null)
            {
                // The new template is already enabled from its field initializer. This assignment
                // only raises Changed once more.
                CreateTemplate(mapsTemplateId, analyticsDataset).IsTemplateEnabled = true;
            }
            else
            {
                // Updating in place leaves IsTemplateEnabled as it was. Each assignment raises
                // Changed, so one save raises four events.
                template.AnalyticsDatasetId = analyticsDataset.Id;
                template.IsAcquisitionEnabled = analyticsDataset.IsAcquisitionEnabled;
                template.NanominProcessingRecipe = analyticsDataset.NanominProcessingRecipe;
                template.SegmentationSettingsName = analyticsDataset.SegmentationSettingsName;
            }
        }

        private void AddAndSaveTemplate(AnalyticsTemplate newTemplate)
        {
            var template = templates.FirstOrDefault(t => t.MapsTemplateId == newTemplate.MapsTemplateId);

            if (template != null)
            {
                // The replaced object is dropped from the list. Code still holding it keeps a
                // template that GetTemplate no longer returns.
                templates.Remove(template);
            }

            templates.Add(newTemplate);
        }
    }
}
