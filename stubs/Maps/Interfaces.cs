// Stand-in for Maps' plug-in SDK: the plug-in, layer, control and service interfaces the Velox plug-in uses. Not Maps itself.
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Maps.Plugins.Interfaces.Services;
using static Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Workflow;

namespace Maps.Plugins.Interfaces
{
    public interface IApplicationState { }

    public interface IPluginFactory
    {
        string DisplayName { get; }
        Version Version { get; }
        bool Active { get; }
        IApplicationState DefaultState { get; }
        Guid PluginGuid { get; }
        void Initialize(IServiceLocator serviceFactory);
        void Close();
        T GetService<T>() where T : class;
        IEnumerable<T> GetServices<T>() where T : class;
    }

    public interface IPluginDependencies
    {
        IList<Guid> PluginDependencies { get; }
        IList<Guid> InitializationDependencies { get; }
    }

    public interface IWorkflowFactory
    {
        IList<IWorkflow> GetWorkflows();
        void InitializeWorkflows(IWorkflowCreator creator);
    }

    public interface IMapsCommand : System.Windows.Input.ICommand { }

    public interface ILayerPluginInfo
    {
        Guid Guid { get; }
    }

    public interface ILayer : ILayerPluginInfo { }

    public interface IVisibleLayer : ILayer { }

    public interface IChannelDefinition
    {
        Guid Guid { get; }
        string DisplayName { get; }
        bool IsVisible { get; set; }
        bool IsSelectable { get; set; }
    }

    public interface IMultiChannelVisibleLayer : IVisibleLayer
    {
        /// <summary>The channels; the collection raises INotifyCollectionChanged.</summary>
        IReadOnlyList<IChannelDefinition> ChannelDefinitions { get; }
    }

    public interface IImageLayer : IMultiChannelVisibleLayer { }

    public interface ITileLayer : IMultiChannelVisibleLayer
    {
        bool AllTilesAreAcquired { get; }
        bool HasAcquiredTiles { get; }
        int TilePixelWidth { get; set; }
        int TilePixelHeight { get; set; }
        double? AdditiveOpacity { get; set; }
        bool AutoHistogramEqualization { get; set; }
        event EventHandler AllTilesAreAcquiredChanged;
    }

    public class LayerEventArgs : EventArgs
    {
        public LayerEventArgs(ILayer layer) { Layer = layer; }
        public ILayer Layer { get; }
    }

    public class TileLayerEventArgs : EventArgs
    {
        public TileLayerEventArgs(ITileLayer tileLayer) { TileLayer = tileLayer; }
        public ITileLayer TileLayer { get; }
    }
}

namespace Maps.Plugins.Interfaces.Workflow
{
    public interface IWorkflow { }

    public interface IWorkflowCreator { }
}

namespace Maps.Plugins.Interfaces.Controls
{
    public interface IControl
    {
        Guid PluginGuid { get; }
        Control Control { get; }
    }

    public interface IStatusBarControl : IControl { }

    public interface IVisibleLayerVisualizationEditControl : IControl
    {
        string Header { get; }
        int RequestedPositionInUi { get; }
        bool CanServe(IVisibleLayer item);
    }

    public interface ITileLayerMainEditControl : IControl
    {
        string HeaderImageResourceString { get; }
        string Header { get; }
        int RequestedPositionInUi { get; }
        bool CanServe(ITileLayer item);
    }
}

namespace Maps.Plugins.Interfaces.Services
{
    public interface IServiceLocator
    {
        T GetService<T>() where T : class;
        IEnumerable<T> GetServices<T>() where T : class;
    }

    public interface IConfigurationProvider
    {
        void Register(Guid pluginGuid, string name);
        T GetSettings<T>(Guid pluginGuid, string name, IEnumerable<Type> knownTypes) where T : class;
        void StoreSettings(Guid pluginGuid, object settings);
        string GetPluginProjectFolder(Guid pluginGuid);
        T GetLayerData<T>(Guid pluginGuid, ILayerPluginInfo layer) where T : class;
        void StoreLayerData(Guid pluginGuid, ILayerPluginInfo layer, object data);
    }

    public interface ILayersManagerService
    {
        IEnumerable<ILayer> GetAllLayers();
        ILayer FindLayer(Guid layerGuid);
        event EventHandler<LayerEventArgs> LayerAdded;
        event EventHandler<LayerEventArgs> LayerRemoved;
        event EventHandler<TileLayerEventArgs> TileLayerReset;
    }

    public interface ISelectionService
    {
        ILayer CurrentLayer { get; }
        event EventHandler CurrentLayerChanged;
    }

    public interface IApplicationService
    {
        bool IsOfflineViewer { get; }
        event EventHandler CurrentProjectChanging;
        event EventHandler CurrentProjectChanged;
    }

    public class StitchingCompletedEventArgs : EventArgs
    {
        public StitchingCompletedEventArgs(ITileLayer sourceTileLayer, IImageLayer outputImageLayer)
        {
            SourceTileLayer = sourceTileLayer;
            OutputImageLayer = outputImageLayer;
        }

        public ITileLayer SourceTileLayer { get; }

        /// <summary>Null when the stitching was canceled.</summary>
        public IImageLayer OutputImageLayer { get; }
    }

    public interface IStitchingService
    {
        event EventHandler<StitchingCompletedEventArgs> StitchingCompleted;
    }

    public interface ITranslationService
    {
        string Translate(string key);
    }

    public interface IUIPopulationService
    {
        void AddControl(Controls.IControl control);
    }

    public interface IMicroscopeManager
    {
        Guid PluginGuid { get; }
    }
}

namespace Maps.Plugins.Interfaces.Services.ServiceLocator
{
    public interface IPluginsServiceLocator
    {
        void RegisterService<T>(Func<object> serviceCreator) where T : class;
        T GetService<T>() where T : class;
        void InitializeServices();
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs
{
    public static class MessageDialog
    {
        public enum ButtonPreset { OK, OkCancel }

        public enum DialogIcon { None, Error }

        /// <summary>Button1 is OK, Button2 Cancel.</summary>
        public enum Result { Button1, Button2 }
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    public interface IDialogService
    {
        Result ShowMessage(string title, ButtonPreset buttons, DialogIcon icon, string messageFormat, params object[] args);
        Result ShowMessage(string title, string message, ButtonPreset buttons, DialogIcon icon);
        IDisposable ShowWaitingDialog(string message, string title);
    }
}

namespace Maps.Common.PerseusBase
{
    /// <summary>INACTIVE: no job; Idle: a job is paused; Busy: a job runs.</summary>
    public enum JobState { INACTIVE, Idle, Busy }

    public interface IAcquisitionJob
    {
        bool Contains(Guid layerGuid);
    }

    public class CurrentJobChangedEventArgs : EventArgs { }

    public interface IAcquisitionJobDirector
    {
        JobState State { get; }
        object CurrentJob { get; }
        event EventHandler<CurrentJobChangedEventArgs> CurrentJobChanged;
    }
}

namespace Maps.Licensing.Interfaces
{
    public enum LicenseOptionName { General, Analytics2, AnalyticsTileAcquisition }

    public interface ILicense
    {
        bool IsActivated { get; }
    }

    public interface ILicenseService
    {
        ILicense GetLicense(LicenseOptionName option);
    }
}
