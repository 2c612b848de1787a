// Stand-in for Maps' plug-in SDK: the analytics service and provider contracts that the Velox plug-in implements and calls. Not Maps itself.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Maps.Plugins;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset.AnalyticsDatasetParameters;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.TileLayer.LayerData;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.VisibleLayerData;
using Rendario.Types;

namespace Maps.Plugins.Interfaces.Services.AnalyticsService
{
    public interface IAnalyticsService
    {
        /// <summary>True when a provider is current and available.</summary>
        bool IsAvailable { get; }
        IAnalyticsProvider Current { get; }
        IEnumerable<AnalyticsProviderType> RegisteredAnalyticsProviderTypes { get; }
        event EventHandler AnalyticsProviderChanged;
        void RegisterAnalyticsProvider(AnalyticsProviderType providerType, IAnalyticsProvider provider);
        void SetAnalyticsProvider(AnalyticsProviderType providerType);
        bool AnalyticsAvailableForLayer(ITileLayer tileLayer);
        void UpdateTileLayer(ITileLayer tileLayer, IAnalyticsSetupResult setupResult);
    }
}

namespace Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider
{
    public enum AnalyticsProviderType { None, Velox }

    public enum ConnectedStatus { NoSelection, Connected, Disconnected, Error, Unavailable, Unknown }

    public enum AnalyticsHealthStatus { Undefined, Good, Warning, Error }

    public interface IAnalyticsProviderService
    {
        string ProviderApplicationName { get; }
        bool HasDatasetParameters { get; }
        bool IsQueuingSupported { get; }
        bool IsDatasetCloningSupported { get; }
        ConnectedStatus ConnectedStatus { get; }
        string ConnectedStatusHint { get; }
        event EventHandler ProviderChanged;
        event EventHandler ConnectedStatusChanged;
        event EventHandler ConnectedStatusHintChanged;
    }

    public interface IAnalyticsTemplate
    {
        event EventHandler Changed;
        bool IsTemplateEnabled { get; set; }
        Guid AnalyticsDatasetId { get; set; }
        bool IsAcquisitionEnabled { get; set; }
        Guid MapsTemplateId { get; set; }
        string NanominProcessingRecipe { get; set; }
        string SegmentationSettingsName { get; set; }
    }

    public interface IAnalyticsProvider
    {
        bool IsTemplatesAvailable { get; }
        bool IsAvailable { get; }
        bool IntegratedAcquistionSupported { get; }
        bool IsAcquisitionLicensed { get; }
        IAnalyticsProviderService ProviderService { get; }
        string SelectedAspectRatio { get; }
        event EventHandler SelectedAspectRatioChanged;
        event EventHandler ProviderChanged;
        event EventHandler StatusChanged;
        AnalyticsHealthStatus GetHealthStatus();
        IAnalyticsTemplate CreateTemplate(Guid mapsTemplateId, IAnalyticsDataset analyticsDataset);
        void SaveTemplate(Guid mapsTemplateId, IAnalyticsDataset analyticsDataset);
        IAnalyticsTemplate GetTemplate(Guid mapsTemplateId);
        bool HasTemplate(Guid mapsTemplateId);
        Guid GetDatasetId(ILayer layer);
        IAnalyticsDataset GetDataset(Guid layerGuid, IConfigurationProvider configurationProvider);
        IAnalyticsDataset GetDataset(ILayer layer, IConfigurationProvider configurationProvider);
        IAnalyticsLayerData GetLayerData(ILayer layer);
        void PerformPostProcessing(ILayer layer, IImageLayer imageLayer, string stitchedImageTargetFileName);
        bool AreTiffTagsAvailable(string sourceImagePath);
        bool CopyImageTiffTags(string sourceImagePath, string targetImagePath);
        void EnableProvider(AnalyticsProviderType providerTypeKey);
        void DisableProvider(AnalyticsProviderType providerTypeKey);
    }
}

namespace Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset.AnalyticsDatasetParameters
{
    public interface IAnalyticsDatasetParameters { }
}

namespace Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset
{
    public enum AcquisitionState { Empty, Processed, UnprocessedChanges, Unresolved, Unprocessed, ProcessingFailed }

    public class AcquisitionParameters
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
    }

    public interface IResultFile
    {
        string Name { get; }
        string File { get; }
    }

    public interface IImageResult
    {
        string Path { get; }
        Guid ChannelId { get; }
        AcquisitionParameters AcquisitionParameters { get; }
        Dictionary<string, string> Metadata { get; }
        List<IResultFile> ResultFiles { get; }
    }

    public interface IAnalyticsChannelGroup
    {
        string DisplayName { get; }
        Guid Guid { get; }
    }

    public interface IAnalyticsSetupResult
    {
        bool IsProviderSetupProperly { get; }
        int? ResolutionWidth { get; set; }
        int? ResolutionHeight { get; set; }
        Dwell DwellTime { get; }
    }

    public interface IAnalyticsDataset
    {
        Guid Id { get; }
        AcquisitionState AcquisitionState { get; }
        string AcquisitionDescription { get; }
        bool IsAcquisitionEnabled { get; set; }
        bool CanSetup { get; }
        string SetupHint { get; }
        bool CanAcquire { get; }
        string CanAcquireHint { get; }
        List<IChannel> Channels { get; }
        List<IAnalyticsChannelGroup> ChannelGroups { get; }
        Dictionary<string, string> Metadata { get; }
        IAnalyticsDatasetParameters DatasetParameters { get; }
        bool HasNanominRecipeSelected { get; }
        string NanominProcessingRecipe { get; }
        string SegmentationSettingsName { get; set; }
        string Workspace { get; }
        TimeSpan EstimatedTime { get; }
        event Action SegmentationSettingsNameChanged;
        event EventHandler MetadataChanged;
        event EventHandler SetupHintChanged;
        event EventHandler CanAcquireChanged;
        event EventHandler ProcessingFinished;
        event EventHandler ChannelListChanged;
        event EventHandler<IImageResult> onImageResultAvailable;
        event EventHandler AcquisitionDescriptionChanged;
        event EventHandler IsAcquisitionEnabledChanged;
        IAnalyticsSetupResult Setup();
        void Reset();
        List<IImageResult> Acquire(AcquisitionParameters acquisitionParameters);
        void Stop();
        string GetExtraFilesDirectory(IConfigurationProvider projectConfigurationProvider = null);
        void Save(IConfigurationProvider projectConfigurationProvider = null);
        void Copy(IAnalyticsDataset analyticsDataset);
        void ApplyTemplate(IAnalyticsTemplate analyticsTemplate);
        void StartBatchAcquisition();
        void StopBatchAcquisition();
    }
}

namespace Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.TileLayer.LayerData
{
    public interface IAnalyticsChannelMetadata
    {
        Dictionary<string, object> Metadata { get; }
        Guid? ChannelGroupGuid { get; }
    }

    public interface IChannel
    {
        Guid Id { get; }
        IAnalyticsChannelMetadata ChannelMetadata { get; }
    }

    public interface IAnalyticsLayerData
    {
        Guid FdiDatasetId { get; set; }
        bool IsAcquisitionEnabled { get; set; }
        string SegmentationSettingsName { get; set; }
        IAnalyticsVisibleLayerProperties AnalyticsVisibleLayerProperties { get; set; }
        event EventHandler MiningTagsAreValidChanged;
    }
}

namespace Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.VisibleLayerData
{
    public interface IAnalyticsChannelProperties
    {
        Element Element { get; }
        Guid? ChannelGroupGuid { get; }
    }

    /// <summary>Raises PropertyChanged with ChannelGroups, ChannelProperties and SelectedChannelGroupGuid.</summary>
    public interface IAnalyticsVisibleLayerProperties : INotifyPropertyChanged
    {
        IReadOnlyList<IAnalyticsChannelGroup> ChannelGroups { get; }
        IDictionary<Guid, IAnalyticsChannelProperties> ChannelProperties { get; }
        Guid? SelectedChannelGroupGuid { get; set; }
        void AddChannelGroup(IAnalyticsChannelGroup channelGroup);
        void AddChannelProperties(Guid channelGuid, IAnalyticsChannelProperties channelProperties);
        void RemoveChannelProperties(Guid channelGuid);
    }
}
