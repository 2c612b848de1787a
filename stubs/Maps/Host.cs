// Stand-in for Maps itself, the host program: its services kept in memory, a project folder for settings and layer data,
// the TEM plug-in's microscope manager, and one service locator that hands them to a plug-in. Not Maps itself.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Controls;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using static Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Rendario.Applications.Common.Services.PerformanceLoggingService;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;

namespace Maps.Host
{
    /// <summary>Maps' services on one project folder, handed to plug-ins as their service locator.</summary>
    public class MapsHost : IServiceLocator
    {
        private readonly List<object> services;

        public MapsHost(string projectFolder)
        {
            Configuration = new ConfigurationProvider(projectFolder);
            services = new List<object>
            {
                Configuration, Licenses, Analytics, Layers, Selection, Dialogs, Application, Stitching, JobDirector,
                Translation, UIPopulation, Microscope, new PerformanceLoggingService(),
            };
            MapsServices.Locator = this;
        }

        public ConfigurationProvider Configuration { get; }
        public LicenseService Licenses { get; } = new LicenseService();
        public AnalyticsService Analytics { get; } = new AnalyticsService();
        public LayersManagerService Layers { get; } = new LayersManagerService();
        public SelectionService Selection { get; } = new SelectionService();
        public DialogService Dialogs { get; } = new DialogService();
        public ApplicationService Application { get; } = new ApplicationService();
        public StitchingService Stitching { get; } = new StitchingService();
        public AcquisitionJobDirector JobDirector { get; } = new AcquisitionJobDirector();
        public TranslationService Translation { get; } = new TranslationService();
        public UIPopulationService UIPopulation { get; } = new UIPopulationService();
        public TemMicroscopeManager Microscope { get; } = new TemMicroscopeManager();

        public T GetService<T>() where T : class => services.OfType<T>().FirstOrDefault();

        public IEnumerable<T> GetServices<T>() where T : class => services.OfType<T>();
    }

    /// <summary>Settings and layer data kept as DataContract files in a project folder, one subfolder per plug-in.</summary>
    public class ConfigurationProvider : IConfigurationProvider
    {
        private readonly Dictionary<Guid, string> pluginNames = new Dictionary<Guid, string>();

        public ConfigurationProvider(string projectFolder)
        {
            ProjectFolder = projectFolder;
        }

        public string ProjectFolder { get; }

        public void Register(Guid pluginGuid, string name) => pluginNames[pluginGuid] = name;

        public string GetPluginProjectFolder(Guid pluginGuid)
        {
            return Path.Combine(ProjectFolder, pluginNames.TryGetValue(pluginGuid, out var name) ? name : pluginGuid.ToString());
        }

        private string GetSettingsPath(Guid pluginGuid, string name) => Path.Combine(GetPluginProjectFolder(pluginGuid), name + ".xml");

        public T GetSettings<T>(Guid pluginGuid, string name, IEnumerable<Type> knownTypes) where T : class
        {
            return Read<T>(GetSettingsPath(pluginGuid, name ?? typeof(T).Name), knownTypes);
        }

        public void StoreSettings(Guid pluginGuid, object settings) => Write(GetSettingsPath(pluginGuid, settings.GetType().Name), settings);

        public T GetLayerData<T>(Guid pluginGuid, ILayerPluginInfo layer) where T : class
        {
            return Read<T>(GetLayerDataPath(pluginGuid, layer, typeof(T)), null);
        }

        public void StoreLayerData(Guid pluginGuid, ILayerPluginInfo layer, object data) => Write(GetLayerDataPath(pluginGuid, layer, data.GetType()), data);

        private string GetLayerDataPath(Guid pluginGuid, ILayerPluginInfo layer, Type type)
        {
            return Path.Combine(GetPluginProjectFolder(pluginGuid), "Layers", $"{layer.Guid}.{type.Name}.xml");
        }

        private static T Read<T>(string path, IEnumerable<Type> knownTypes) where T : class
        {
            if (!File.Exists(path))
            {
                return null;
            }
            using (var stream = File.OpenRead(path))
            {
                return (T)new DataContractSerializer(typeof(T), knownTypes ?? Type.EmptyTypes).ReadObject(stream);
            }
        }

        private static void Write(string path, object data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var stream = File.Create(path))
            {
                new DataContractSerializer(data.GetType()).WriteObject(stream, data);
            }
        }
    }

    /// <summary>Activates no option by itself; only a test's own call to Activate does.</summary>
    public class LicenseService : ILicenseService
    {
        private readonly HashSet<LicenseOptionName> activated = new HashSet<LicenseOptionName>();

        public ILicense GetLicense(LicenseOptionName option) => new License(activated.Contains(option));

        public void Activate(LicenseOptionName option) => activated.Add(option);

        private class License : ILicense
        {
            public License(bool isActivated) { IsActivated = isActivated; }

            public bool IsActivated { get; }
        }
    }

    public class AnalyticsService : IAnalyticsService
    {
        private readonly Dictionary<AnalyticsProviderType, IAnalyticsProvider> providers = new Dictionary<AnalyticsProviderType, IAnalyticsProvider>();

        public event EventHandler AnalyticsProviderChanged;

        public bool IsAvailable => Current?.IsAvailable == true;

        public IAnalyticsProvider Current { get; private set; }

        public IEnumerable<AnalyticsProviderType> RegisteredAnalyticsProviderTypes => providers.Keys;

        public void RegisterAnalyticsProvider(AnalyticsProviderType providerType, IAnalyticsProvider provider) => providers[providerType] = provider;

        /// <summary>Enables the registered provider and makes it current.</summary>
        public void SetAnalyticsProvider(AnalyticsProviderType providerType)
        {
            var provider = providers[providerType];
            provider.EnableProvider(providerType);
            Current = provider;
            AnalyticsProviderChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool AnalyticsAvailableForLayer(ITileLayer tileLayer) => IsAvailable && tileLayer != null;

        /// <summary>Takes the setup's resolution over into the tile layer.</summary>
        public void UpdateTileLayer(ITileLayer tileLayer, IAnalyticsSetupResult setupResult)
        {
            tileLayer.TilePixelWidth = setupResult.ResolutionWidth ?? tileLayer.TilePixelWidth;
            tileLayer.TilePixelHeight = setupResult.ResolutionHeight ?? tileLayer.TilePixelHeight;
        }
    }

    public class ChannelDefinition : IChannelDefinition
    {
        public ChannelDefinition(Guid guid, string displayName)
        {
            Guid = guid;
            DisplayName = displayName;
            IsVisible = IsSelectable = true;
        }

        public Guid Guid { get; }
        public string DisplayName { get; }
        public bool IsVisible { get; set; }
        public bool IsSelectable { get; set; }
    }

    public abstract class Layer : IMultiChannelVisibleLayer
    {
        public Guid Guid { get; } = Guid.NewGuid();

        public ObservableCollection<IChannelDefinition> Channels { get; } = new ObservableCollection<IChannelDefinition>();

        public IReadOnlyList<IChannelDefinition> ChannelDefinitions => Channels;
    }

    public class ImageLayer : Layer, IImageLayer { }

    public class TileLayer : Layer, ITileLayer
    {
        private bool allTilesAreAcquired;

        public event EventHandler AllTilesAreAcquiredChanged;

        public bool AllTilesAreAcquired
        {
            get => allTilesAreAcquired;
            set
            {
                allTilesAreAcquired = value;
                AllTilesAreAcquiredChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool HasAcquiredTiles { get; set; }
        public int TilePixelWidth { get; set; } = 1024;
        public int TilePixelHeight { get; set; } = 1024;
        public double? AdditiveOpacity { get; set; }
        public bool AutoHistogramEqualization { get; set; }
    }

    public class LayersManagerService : ILayersManagerService
    {
        private readonly List<ILayer> layers = new List<ILayer>();

        public event EventHandler<LayerEventArgs> LayerAdded;
        public event EventHandler<LayerEventArgs> LayerRemoved;
        public event EventHandler<TileLayerEventArgs> TileLayerReset;

        public IEnumerable<ILayer> GetAllLayers() => layers.ToList();

        public ILayer FindLayer(Guid layerGuid) => layers.FirstOrDefault(layer => layer.Guid == layerGuid);

        public void Add(ILayer layer)
        {
            layers.Add(layer);
            LayerAdded?.Invoke(this, new LayerEventArgs(layer));
        }

        public void Remove(ILayer layer)
        {
            layers.Remove(layer);
            LayerRemoved?.Invoke(this, new LayerEventArgs(layer));
        }

        /// <summary>Drops a tile layer's tiles, as Maps does when its reduced tile files are deleted.</summary>
        public void Reset(ITileLayer tileLayer) => TileLayerReset?.Invoke(this, new TileLayerEventArgs(tileLayer));
    }

    public class SelectionService : ISelectionService
    {
        private ILayer currentLayer;

        public event EventHandler CurrentLayerChanged;

        public ILayer CurrentLayer
        {
            get => currentLayer;
            set
            {
                currentLayer = value;
                CurrentLayerChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>Records each dialog's text and answers every message with the preset Answer.</summary>
    public class DialogService : IDialogService
    {
        public List<string> Messages { get; } = new List<string>();

        public Result Answer { get; set; } = Result.Button1;

        public Result ShowMessage(string title, ButtonPreset buttons, DialogIcon icon, string messageFormat, params object[] args)
        {
            return ShowMessage(title, args.Length == 0 ? messageFormat : string.Format(messageFormat, args), buttons, icon);
        }

        public Result ShowMessage(string title, string message, ButtonPreset buttons, DialogIcon icon)
        {
            Messages.Add(title + ": " + message);
            return Answer;
        }

        public IDisposable ShowWaitingDialog(string message, string title)
        {
            Messages.Add(title + ": " + message);
            return new WaitingDialog();
        }

        private class WaitingDialog : IDisposable
        {
            public void Dispose() { }
        }
    }

    public class ApplicationService : IApplicationService
    {
        public bool IsOfflineViewer { get; set; }
        public event EventHandler CurrentProjectChanging;
        public event EventHandler CurrentProjectChanged;
    }

    public class StitchingService : IStitchingService
    {
        public event EventHandler<StitchingCompletedEventArgs> StitchingCompleted;

        /// <param name="outputImageLayer">The stitched image, null when the stitching was canceled.</param>
        public void Complete(ITileLayer sourceTileLayer, IImageLayer outputImageLayer)
        {
            StitchingCompleted?.Invoke(this, new StitchingCompletedEventArgs(sourceTileLayer, outputImageLayer));
        }
    }

    public class AcquisitionJobDirector : IAcquisitionJobDirector
    {
        private object currentJob;

        public event EventHandler<CurrentJobChangedEventArgs> CurrentJobChanged;

        public JobState State { get; set; } = JobState.INACTIVE;

        public object CurrentJob
        {
            get => currentJob;
            set
            {
                currentJob = value;
                CurrentJobChanged?.Invoke(this, new CurrentJobChangedEventArgs());
            }
        }
    }

    /// <summary>Holds no translations: a key stands for its text.</summary>
    public class TranslationService : ITranslationService
    {
        public string Translate(string key) => key;
    }

    public class UIPopulationService : IUIPopulationService
    {
        public List<IControl> Controls { get; } = new List<IControl>();

        public void AddControl(IControl control) => Controls.Add(control);
    }

    /// <summary>The TEM plug-in's microscope manager, under the TEM plug-in's guid.</summary>
    public class TemMicroscopeManager : ITemMicroscopeManager
    {
        public Guid PluginGuid { get; } = new Guid("9228DB87-59FE-48DB-819E-AF92F59751F5");

        public List<ScanResolution> AvailableResolutions { get; } =
            new[] { 512, 1024, 2048, 4096 }.Select(size => new ScanResolution(size, size)).ToList();

        public IEnumerable<ScanResolution> GetAvailableResolutions() => AvailableResolutions;
    }
}
