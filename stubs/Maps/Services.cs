// Stand-in for Maps' plug-in SDK: the small classes of Maps.Plugins.Services that the Velox plug-in creates or uses. Not Maps itself.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Controls;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Controls;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.TileLayer.LayerData;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.VisibleLayerData;
using Maps.Plugins.Interfaces.Services.ServiceLocator;
using Maps.Plugins.ViewModels.Interfaces;

namespace Maps.Plugins.Services
{
    public class SettingsTabControlPlugin : IControl
    {
        public SettingsTabControlPlugin(Control control, Guid pluginGuid, string headerResourceKey, ISettings settings)
        {
            Control = control;
            PluginGuid = pluginGuid;
            HeaderResourceKey = headerResourceKey;
            Settings = settings;
        }

        public Control Control { get; }
        public Guid PluginGuid { get; }
        public string HeaderResourceKey { get; }
        public ISettings Settings { get; }
    }
}

namespace Maps.Plugins.Services.ServiceLocator
{
    /// <summary>Keeps one lazily made instance per registration; a new registration replaces the old one.</summary>
    public class ServiceLocator : IPluginsServiceLocator
    {
        private readonly Dictionary<Type, Lazy<object>> services = new Dictionary<Type, Lazy<object>>();

        public void RegisterService<T>(Func<object> serviceCreator) where T : class
        {
            lock (services)
            {
                services[typeof(T)] = new Lazy<object>(serviceCreator);
            }
        }

        public T GetService<T>() where T : class
        {
            Lazy<object> service;
            lock (services)
            {
                services.TryGetValue(typeof(T), out service);
            }
            return service?.Value as T;
        }

        public void InitializeServices()
        {
            List<Lazy<object>> all;
            lock (services)
            {
                all = services.Values.ToList();
            }
            all.ForEach(service => _ = service.Value);
        }
    }
}

namespace Maps.Plugins.Services.Layers.DataCache
{
    public interface ILayerDataCache<T> where T : class
    {
        T GetParameters(ILayer layer);
        T GetOrCreateParameters(ILayer layer);
        void SetParameters(ILayer layer, T parameters);
        void RemoveParameters(ILayer layer);
    }

    /// <summary>A plug-in's data per layer, kept in memory and read from the project's layer data on first use.</summary>
    public class LayerDataCache<T> : ILayerDataCache<T> where T : class, new()
    {
        private readonly Dictionary<Guid, T> dataByLayer = new Dictionary<Guid, T>();
        private readonly Guid pluginGuid;
        private readonly IServiceLocator serviceLocator;

        public LayerDataCache(Guid pluginGuid, IServiceLocator serviceLocator)
        {
            this.pluginGuid = pluginGuid;
            this.serviceLocator = serviceLocator;
        }

        public T GetParameters(ILayer layer)
        {
            if (!dataByLayer.TryGetValue(layer.Guid, out var data))
            {
                data = serviceLocator.GetService<IConfigurationProvider>().GetLayerData<T>(pluginGuid, layer);
                if (data != null)
                {
                    dataByLayer[layer.Guid] = data;
                }
            }
            return data;
        }

        public T GetOrCreateParameters(ILayer layer) => GetParameters(layer) ?? (dataByLayer[layer.Guid] = new T());

        public void SetParameters(ILayer layer, T parameters) => dataByLayer[layer.Guid] = parameters;

        public void RemoveParameters(ILayer layer) => dataByLayer.Remove(layer.Guid);
    }

    public class TileLayerDataCache<T> : LayerDataCache<T> where T : class, new()
    {
        public TileLayerDataCache(Guid pluginGuid, IServiceLocator serviceLocator) : base(pluginGuid, serviceLocator) { }
    }

    public class VisibleLayerDataCache<T> : LayerDataCache<T> where T : class, new()
    {
        public VisibleLayerDataCache(Guid pluginGuid, IServiceLocator serviceLocator) : base(pluginGuid, serviceLocator) { }
    }
}

namespace Maps.Plugins.Services.AnalyticsService
{
    public static class TileLayerExtensions
    {
        /// <summary>The current analytics provider's dataset of the layer.</summary>
        public static IAnalyticsDataset GetAnalyticsDataset(this ILayer layer, IConfigurationProvider configurationProvider = null)
        {
            return MapsServices.GetService<IAnalyticsService>()?.Current?.GetDataset(layer, configurationProvider);
        }
    }

    [DataContract]
    [KnownType(typeof(AnalyticsVisibleLayerProperties))]
    public class AnalyticsLayerData : IAnalyticsLayerData
    {
        [DataMember]
        public Guid FdiDatasetId { get; set; }

        [DataMember]
        public bool IsAcquisitionEnabled { get; set; }

        [DataMember]
        public string SegmentationSettingsName { get; set; }

        [DataMember]
        public IAnalyticsVisibleLayerProperties AnalyticsVisibleLayerProperties { get; set; }

        public event EventHandler MiningTagsAreValidChanged;

        public void CopyFrom(IAnalyticsLayerData source)
        {
            FdiDatasetId = source.FdiDatasetId;
            IsAcquisitionEnabled = source.IsAcquisitionEnabled;
            SegmentationSettingsName = source.SegmentationSettingsName;
            AnalyticsVisibleLayerProperties = source.AnalyticsVisibleLayerProperties;
        }
    }

    [DataContract]
    public class AnalyticsChannelProperties : IAnalyticsChannelProperties
    {
        public AnalyticsChannelProperties(Element element, Guid? channelGroupGuid)
        {
            Element = element;
            ChannelGroupGuid = channelGroupGuid;
        }

        [DataMember]
        public Element Element { get; private set; }

        [DataMember]
        public Guid? ChannelGroupGuid { get; private set; }
    }

    [DataContract]
    [KnownType(typeof(AnalyticsChannelProperties))]
    public class AnalyticsVisibleLayerProperties : IAnalyticsVisibleLayerProperties, ICloneable
    {
        [DataMember]
        private List<ChannelGroup> channelGroups = new List<ChannelGroup>();

        [DataMember]
        private Dictionary<Guid, IAnalyticsChannelProperties> channelProperties = new Dictionary<Guid, IAnalyticsChannelProperties>();

        [DataMember]
        private Guid? selectedChannelGroupGuid;

        public event PropertyChangedEventHandler PropertyChanged;

        public IReadOnlyList<IAnalyticsChannelGroup> ChannelGroups => channelGroups;

        public IDictionary<Guid, IAnalyticsChannelProperties> ChannelProperties => channelProperties;

        public Guid? SelectedChannelGroupGuid
        {
            get => selectedChannelGroupGuid;
            set
            {
                selectedChannelGroupGuid = value;
                OnPropertyChanged(nameof(SelectedChannelGroupGuid));
            }
        }

        public void AddChannelGroup(IAnalyticsChannelGroup channelGroup)
        {
            channelGroups.Add(new ChannelGroup { DisplayName = channelGroup.DisplayName, Guid = channelGroup.Guid });
            OnPropertyChanged(nameof(ChannelGroups));
        }

        public void AddChannelProperties(Guid channelGuid, IAnalyticsChannelProperties properties)
        {
            channelProperties[channelGuid] = properties;
            OnPropertyChanged(nameof(ChannelProperties));
        }

        public void RemoveChannelProperties(Guid channelGuid)
        {
            channelProperties.Remove(channelGuid);
            OnPropertyChanged(nameof(ChannelProperties));
        }

        public object Clone()
        {
            return new AnalyticsVisibleLayerProperties
            {
                channelGroups = channelGroups.ToList(),
                channelProperties = new Dictionary<Guid, IAnalyticsChannelProperties>(channelProperties),
                selectedChannelGroupGuid = selectedChannelGroupGuid,
            };
        }

        private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        [DataContract]
        private class ChannelGroup : IAnalyticsChannelGroup
        {
            [DataMember]
            public string DisplayName { get; set; }

            [DataMember]
            public Guid Guid { get; set; }
        }
    }
}
