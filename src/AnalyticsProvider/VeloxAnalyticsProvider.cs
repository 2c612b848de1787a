/*
 * Adapts the Velox service to the host's analytics-provider contract. Status, licensing and
 * template calls are forwarded to services fetched from VeloxPluginServices, and Velox connection
 * and provider events are re-raised as this provider's own events. Datasets are cached in a
 * dictionary keyed by the FDI dataset id held in a layer's analytics layer data. When a layer has
 * no layer data yet, the code builds a VeloxAnalyticsDataset first and then reads the id, relying
 * on that construction to attach the layer data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Plugin.Velox.Manager;
using Maps.Plugin.Velox.Plugin.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.TileLayer.LayerData;

namespace Maps.Plugin.Velox.Plugin.AnalyticsProvider
{
    public class VeloxAnalyticsProvider : IVeloxAnalyticsProvider
    {
        private readonly IVeloxSettings veloxSettings;
        /// <summary>
        /// Keyed by the layer data's FdiDatasetId, not by layer id; entries are only added or
        /// replaced, never removed, so a reused FDI id returns whatever dataset is already cached
        /// for it.
        /// </summary>
        private readonly Dictionary<Guid, IAnalyticsDataset> datasetById = new Dictionary<Guid, IAnalyticsDataset>();

        /// <summary>
        /// These service properties look the service up on every access rather than holding a
        /// reference.
        /// </summary>
        private IAnalyticsLayerDataService AnalyticsLayerDataService => VeloxPluginServices.Get<IAnalyticsLayerDataService>();
        private ITemplateService TemplateService => VeloxPluginServices.Get<ITemplateService>();

        private ILayersManagerService LayersManagerService => VeloxPluginServices.Get<ILayersManagerService>();

        private IVeloxService VeloxService => VeloxPluginServices.Get<IVeloxService>();

        public string VeloxProviderType => "Velox";

        public bool IsTemplatesAvailable => VeloxService.IsDatasetCloningSupported;
        public bool IsAvailable => VeloxService.IsActive;

        public bool IntegratedAcquistionSupported => IsAvailable && VeloxService.HasDatasetParameters;

        public IAnalyticsProviderService ProviderService => VeloxService;

        public string SelectedAspectRatio => "not used";

        public event EventHandler SelectedAspectRatioChanged;
        public event EventHandler ProviderChanged;
        public event EventHandler StatusChanged;


        public bool IsAcquisitionLicensed => VeloxService.IsVeloxLicensed;

        public VeloxAnalyticsProvider(IVeloxSettings veloxSettings)
        {
            this.veloxSettings = veloxSettings;
            // Events are wired only if a Velox service is registered when the provider is
            // constructed; otherwise this provider never forwards status or provider changes.
            if (VeloxService != null)
            {                
                VeloxService.ConnectedStatusChanged += VeloxService_StatusChanged;
                VeloxService.ProviderChanged += VeloxService_ProviderChanged;
            }
        }

        public IAnalyticsTemplate GetTemplate(Guid mapsTemplateId)
        {
            return this.TemplateService.GetTemplate(mapsTemplateId);
        }

        public bool HasTemplate(Guid mapsTemplateId)
        {
            return this.TemplateService.HasTemplate(mapsTemplateId);
        }

        private void VeloxService_StatusChanged(object sender, EventArgs e)
        {
            this.StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        private void VeloxService_ProviderChanged(object sender, EventArgs e)
        {
            if (this.VeloxService != null)
            {
                // Removing before adding means a service that already holds this handler does not
                // get a second copy, so repeated provider changes do not make StatusChanged fire
                // several times; a newly resolved service gets the handler for the first time.
                this.VeloxService.ConnectedStatusChanged -= VeloxService_StatusChanged;
                this.VeloxService.ConnectedStatusChanged += VeloxService_StatusChanged;
            }
            this.ProviderChanged?.Invoke(this, EventArgs.Empty);
        }

        public AnalyticsHealthStatus GetHealthStatus()
        {
            // An inactive service reports Warning whatever its connected status is.
            if (!this.IsAvailable) return AnalyticsHealthStatus.Warning;
            return this.TranslateHealthStatus(this.VeloxService.ConnectedStatus);
        }

        private AnalyticsHealthStatus TranslateHealthStatus(ConnectedStatus veloxStatus)
        {
            // Any ConnectedStatus value without a case throws, so a new member of that enum needs
            // a case here or GetHealthStatus will throw for it.
            switch (veloxStatus)
            {
                case ConnectedStatus.Connected:
                    return AnalyticsHealthStatus.Good;
                case ConnectedStatus.Error:
                    return AnalyticsHealthStatus.Error;
                case ConnectedStatus.Unavailable:
                    return AnalyticsHealthStatus.Undefined;
                case ConnectedStatus.Unknown:
                    return AnalyticsHealthStatus.Warning;
                default:
                    throw new NotImplementedException(string.Format("missing implementation for translating provider status: {0}", veloxStatus));
            }
        }

        public IAnalyticsTemplate CreateTemplate(Guid mapsTemplateId, IAnalyticsDataset analyticsDataset)
        {
            return this.TemplateService.CreateTemplate(mapsTemplateId, analyticsDataset);
        }

        public void SaveTemplate(Guid mapsTemplateId, IAnalyticsDataset analyticsDataset)
        {
            this.TemplateService.SaveTemplate(mapsTemplateId, analyticsDataset);
        }

        public Guid GetDatasetId(ILayer layer)
        {
            var analyticsLayerData = this.GetLayerData(layer);
            // Ideally if nothing is found on the layer it should come as null and 
            // GetDataset should be invoked to get an empty dataset.
            // However, that does not currently happen at the point it's needed externally
            // so the dataset creation is invoked from GetDatasetId to ensure the correct dataset id is.
            if (analyticsLayerData == null)
            {
                // The configuration provider is null here; the layer data is re-read after
                // construction and its FdiDatasetId keys the new cache entry.
                var analyticsDataset = new VeloxAnalyticsDataset(layer, null);
                analyticsLayerData = this.GetLayerData(layer);
                this.AddDataSet(analyticsDataset, analyticsLayerData.FdiDatasetId);
            }

            return analyticsLayerData.FdiDatasetId;
        }


        public IAnalyticsDataset GetDataset(Guid layerGuid, IConfigurationProvider configurationProvider)
        {
            return this.GetDataset(LayersManagerService.FindLayer(layerGuid), configurationProvider);
        }

        public IAnalyticsDataset GetDataset(ILayer layer, IConfigurationProvider configurationProvider)
        {
            var analyticsLayerData = this.GetLayerData(layer);

            if (analyticsLayerData == null)
            {
                // The dataset built here is cached under the id now on the layer and returned
                // directly, skipping the cache lookup below.
                var analyticsDataset = new VeloxAnalyticsDataset(layer, configurationProvider);
                analyticsLayerData = this.GetLayerData(layer);
                this.AddDataSet(analyticsDataset, analyticsLayerData.FdiDatasetId);
                return analyticsDataset;
            }

            // Velox acquisition may reuse datasets, note that datasets are also duplicated when being closed,
            // so even if the dataset is reused there is possibility that alot of missing results 
            // of a previous acquisitions still will be present in the dataset.
            if (!datasetById.ContainsKey(analyticsLayerData.FdiDatasetId))
            {
                var dataset = new VeloxAnalyticsDataset(layer, configurationProvider);
                // A rebuilt dataset whose Id differs from the layer data's id would be cached
                // under a key that is not its own, so the mismatch is rejected.
                if (dataset.Id != analyticsLayerData.FdiDatasetId) throw new Exception("mismatch of analytics data set id. Please fix to ensure saving of correct data.");
                this.datasetById[analyticsLayerData.FdiDatasetId] = dataset;
            }

            // Later calls for the same FDI id get this cached instance, whatever configuration
            // provider they pass.
            return this.datasetById[analyticsLayerData.FdiDatasetId];
        }

        private void AddDataSet(IAnalyticsDataset dataSet, Guid fdiDatasetId)
        {
            // Adds or replaces, so a second dataset built for the same FDI id supersedes the first
            // in the cache.
            if (!this.datasetById.ContainsKey(fdiDatasetId))
            {
                this.datasetById.Add(fdiDatasetId, dataSet);
                return;
            }

            this.datasetById[fdiDatasetId] = dataSet;
        }


        public IAnalyticsLayerData GetLayerData(ILayer layer)
        {
            return this.AnalyticsLayerDataService.GetLayerData(layer);
        }

        public void PerformPostProcessing(ILayer layer, IImageLayer imageLayer, string stitchedImageTargetFileName)
        {
        }

        public bool AreTiffTagsAvailable(string sourceImagePath)
        {
            return TiffUtilities.AreTiffTagsAvailable(sourceImagePath);
        }
        
        public bool CopyImageTiffTags(string sourceImagePath, string targetImagePath)
        {
            return TiffUtilities.CopyVeloxTiffTags(sourceImagePath, targetImagePath);
        }

        public void EnableProvider(AnalyticsProviderType providerTypeKey)
        {
            // Only the Velox key is accepted; Connect runs before the flag is set, so if Connect
            // throws the setting stays unchanged.
            if (providerTypeKey == AnalyticsProviderType.Velox)
            {
                this.VeloxService.Connect();
                this.veloxSettings.IsVeloxEnabled = true;
                return;
            }

            throw new ArgumentException(string.Format("Provider key '{0}'is not supported", providerTypeKey));
        }

        public void DisableProvider(AnalyticsProviderType providerTypeKey)
        {
            // The key is not checked here; the flag is cleared before Close, so it is already
            // false even if Close throws.
            this.veloxSettings.IsVeloxEnabled = false;
            this.VeloxService.Close();
        }
    }
}
