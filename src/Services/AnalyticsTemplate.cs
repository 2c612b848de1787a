/*
 * Holds the settings that tie one template identifier to an analytics dataset and its processing
 * options, and raises Changed after every property assignment. Each setter stores the value first
 * and then raises Changed with empty arguments, so handlers that read the property see the new
 * value. There is no equality check, so assigning the value a property already holds still raises
 * the event.
 */
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
using System;

namespace Maps.Plugin.Velox.Plugin.Services
{
    public class AnalyticsTemplate : IAnalyticsTemplate
    {
        private Guid mapsTemplateId;
        private bool isAcquisitionEnabled;
        private Guid analyticsDatasetId;
        private string nanominProcessingRecipe;
        private string segmentationSettingsName;
        /// <summary>
        /// Starts true, so a newly built template is enabled before any setter runs. The other
        /// fields start at their type defaults: an empty Guid, false, or null.
        /// </summary>
        private bool isTemplateEnabled = true;

        public event EventHandler Changed;

        public bool IsTemplateEnabled
        {
            get { return isTemplateEnabled; }
            set
            {
                isTemplateEnabled = value;
                // Raised after the field is written on every assignment. When an object
                // initializer sets several properties, the event fires once per property.
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        public Guid AnalyticsDatasetId
        {
            get { return analyticsDatasetId; }
            set
            {
                analyticsDatasetId = value;
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool IsAcquisitionEnabled
        {
            get { return isAcquisitionEnabled; }
            set
            {
                isAcquisitionEnabled = value;
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        public Guid MapsTemplateId
        {
            get { return mapsTemplateId; }
            set
            {
                mapsTemplateId = value;
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        public string NanominProcessingRecipe
        {
            get { return nanominProcessingRecipe; }
            set
            {
                nanominProcessingRecipe = value;
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        public string SegmentationSettingsName
        {
            get { return segmentationSettingsName; }
            set
            {
                segmentationSettingsName = value;
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
