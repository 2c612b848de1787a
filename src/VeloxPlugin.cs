/*
 * MEF-exported entry point that takes host services from a service locator, publishes them and its
 * own Velox services through VeloxPluginServices, and adds settings and status controls to the UI.
 * Initialize drives everything: it stops early unless a microscope manager belonging to the
 * TemPluginGuid plugin exists, and otherwise registers core services, then analytics services,
 * then loads settings and builds the Velox service, and only then adds controls. Settings are kept
 * subscribed so that each property change is written back to the configuration provider. The
 * analytics license gates both the analytics provider and the controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using Maps.Common.PerseusBase;
using Maps.Licensing.Interfaces;
using Maps.LoggingService;
using Maps.Plugin.Velox.Manager;
using Maps.Plugin.Velox.Manager.External;
using Maps.Plugin.Velox.Plugin.AnalyticsProvider;
using Maps.Plugin.Velox.Plugin.Controls;
using Maps.Plugin.Velox.Plugin.Controls.QuantModeControl;
using Maps.Plugin.Velox.Plugin.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
using Maps.Plugins.Interfaces.Services.DialogService;
using static Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Workflow;
using Maps.Plugins.Services;
using Maps.Plugins.Services.AnalyticsService;
using Maps.Plugins.Services.Layers.DataCache;
using Maps.Plugins.ViewModels;

namespace Maps.Plugin.Velox.Plugin
{
    [InheritedExport(typeof(IPluginFactory))]
    [Export(typeof(VeloxPlugin))]
    public class VeloxPlugin : IPluginFactory, IWorkflowFactory, IPluginDependencies
    {
        /// <summary>
        /// Serializes settings replacement so that detaching from the old object and attaching to
        /// the new one cannot interleave.
        /// </summary>
        private readonly object lockVeloxSettings = new object();

        private readonly List<object> pluginList = new List<object>();

        /// <summary>
        /// GetWorkflows returns this same instance; InitializeWorkflows swaps in a new empty list,
        /// so a caller holding the old list does not see the swap.
        /// </summary>
        private List<IWorkflow> workflows = new List<IWorkflow>();

        /// <summary>
        /// Created in RegisterServices and left null when Initialize returns early, which is why
        /// Close uses a null-conditional call.
        /// </summary>
        private IVeloxService veloxService;

        private ILicenseService licenseService;

        private IAnalyticsService analyticsService;

        private IConfigurationProvider configurationProvider;

        private ILayersManagerService layersManagerService;

        private IDialogService dialogService;

        private IApplicationService applicationService;

        private IStitchingService stitchingService;

        /// <summary>
        /// Assigned only through SubscribeToVeloxSettings, which keeps the save handler attached to
        /// whichever object is current.
        /// </summary>
        private IVeloxSettings veloxSettings;

        private IAcquisitionJobDirector acquisitionJobDirector;

        private ITranslationService translationService;

        private IMicroscopeManager microscopeManager;

        /// <summary>
        /// Gets the display name of this plugin.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return "Velox";
            }
        }

        /// <summary>
        /// Gets the version of this plugin.
        /// </summary>
        public Version Version
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this plugin is active.
        /// </summary>
        public bool Active
        {
            get
            {
                // Depends on licenseService, so reading this before Initialize has run fails.
                return this.IsAnalyticsLicensed;
            }
        }

        /// <summary>
        /// Gets the default state.
        /// </summary>
        public IApplicationState DefaultState
        {
            get
            {
                // this plugin has nothing to do with application's state
                return null;
            }
        }

        /// <summary>
        /// Gets the guid of the plugin.
        /// </summary>
        public Guid PluginGuid
        {
            get
            {
                return PluginGuidHolder.Guid;
            }
        }

        /// <summary>
        /// Gets a flag indicating whether analytics is licensed.
        /// </summary>
        public bool IsAnalyticsLicensed
        {
            get
            {
                // Queried on each read rather than cached, so every caller sees the license state
                // at the moment it asks.
                return licenseService.GetLicense(LicenseOptionName.Analytics2).IsActivated;
            }
        }

        /// <summary>
        /// Gets the plugins this plugin depends on.
        /// </summary>
        public IList<Guid> PluginDependencies
        {
            get
            {
                // A new list is built on each read, so a caller may change it without affecting
                // the plugin.
                return new List<Guid> { PluginGuidHolder.TemPluginGuid };
            }
        }

        /// <summary>
        /// Gets the plugins that have to be initialized before this plugin.
        /// </summary>
        public IList<Guid> InitializationDependencies
        {
            get
            {
                return new List<Guid> { PluginGuidHolder.TemPluginGuid };
            }
        }

        /// <summary>
        /// Called when plugin is loaded for context switch.
        /// </summary>
        /// <param name="serviceFactory">Service factory the plugin can use.</param>
        public void Initialize(IServiceLocator serviceFactory)
        {
            configurationProvider = serviceFactory.GetService<IConfigurationProvider>();
            licenseService = serviceFactory.GetService<ILicenseService>();
            analyticsService = serviceFactory.GetService<IAnalyticsService>();
            layersManagerService = serviceFactory.GetService<ILayersManagerService>();
            dialogService = serviceFactory.GetService<IDialogService>();
            applicationService = serviceFactory.GetService<IApplicationService>();
            stitchingService = serviceFactory.GetService<IStitchingService>();
            acquisitionJobDirector = serviceFactory.GetService<IAcquisitionJobDirector>();
            translationService = serviceFactory.GetService<ITranslationService>();
            // Takes the first manager owned by the TemPluginGuid plugin; later matches are
            // ignored, and no match gives null.
            microscopeManager = serviceFactory.GetServices<IMicroscopeManager>().FirstOrDefault(mm => mm.PluginGuid == PluginGuidHolder.TemPluginGuid);
            
            // Without that manager, nothing is registered and no controls are added, but the
            // service fields above are already set.
            if (microscopeManager == null)
            {
                return;
            }
            
            RegisterCoreServices(serviceFactory);
            RegisterAnalyticsServices(serviceFactory);
            // Must run before AddControls, which reads veloxSettings and veloxService, both
            // assigned here.
            RegisterServices();

            AddControls(serviceFactory.GetService<IUIPopulationService>());
        }

        /// <summary>
        /// Called when plugin is closed.
        /// </summary>
        public void Close()
        {
            veloxService?.Close();
        }

        /// <summary>
        /// Get a service.
        /// </summary>
        /// <typeparam name="T">Type of the service requested.</typeparam>
        /// <returns>Service</returns>
        public T GetService<T>() where T : class
        {
            // Returns the first pluginList item assignable to T, or null when none matches.
            return pluginList.FirstOrDefault(item => item is T) as T;
        }

        /// <summary>
        /// Get a list of services.
        /// </summary>
        /// <typeparam name="T">Type of the services requested.</typeparam>
        /// <returns>List of services.</returns>
        public IEnumerable<T> GetServices<T>() where T : class
        {
            // Gathers every pluginList item assignable to T in list order; the result is empty,
            // not null, when nothing matches.
            List<T> serviceList = new List<T>();
            foreach (object item in pluginList)
            {
                if (item is T)
                {
                    serviceList.Add(item as T);
                }
            }

            return serviceList;
        }

        /// <summary>
        /// Gets all workflows supported by this plugin.
        /// </summary>
        /// <returns>List with all workflows.</returns>
        public IList<IWorkflow> GetWorkflows()
        {
            return this.workflows;
        }

        /// <summary>
        /// Initializes worklows provided by this plugin.
        /// </summary>
        /// <param name="creator">Creator.</param>
        public void InitializeWorkflows(IWorkflowCreator creator)
        {
            // The creator is ignored, so this plugin offers no workflows.
            this.workflows = new List<IWorkflow>();
        }

        private void RegisterServices()
        {
            configurationProvider.Register(PluginGuid, this.DisplayName);

            // When nothing is stored yet, defaults are created and saved at once so later reads
            // find them.
            VeloxSettings settings = configurationProvider.GetSettings<VeloxSettings>(PluginGuid, null, null);
            if (settings == null)
            {
                settings = new VeloxSettings();
                configurationProvider.StoreSettings(PluginGuid, settings);
            }

            // Must precede building VeloxService and the provider, since this is what assigns the
            // veloxSettings field they receive.
            this.SubscribeToVeloxSettings(settings);

            VeloxManager veloxManager = new VeloxManager(acquisitionJobDirector);
            veloxManager.TerminationNotificationRequested += VeloxManagerTerminationNotificationRequested;

            this.veloxService = new VeloxService(veloxManager, veloxSettings);
            VeloxPluginServices.Register<IVeloxService>(() => this.veloxService);

            // Without the analytics license, the Velox service is still registered but no
            // analytics provider is created.
            if (IsAnalyticsLicensed)
            {
                VeloxAnalyticsProvider analyticsProvider = new VeloxAnalyticsProvider(veloxSettings);
                VeloxPluginServices.Register<IVeloxAnalyticsProvider>(() => analyticsProvider);
                analyticsService.RegisterAnalyticsProvider(AnalyticsProviderType.Velox, analyticsProvider);

                // Velox becomes the current provider only when the settings enable it and the
                // registration above shows up among the registered types.
                if (veloxSettings.IsVeloxEnabled && analyticsService.RegisteredAnalyticsProviderTypes.Contains(AnalyticsProviderType.Velox))
                {
                    analyticsService.SetAnalyticsProvider(AnalyticsProviderType.Velox);
                }
            }
        }

        private void VeloxManagerTerminationNotificationRequested(object sender, TerminatedEventArgs e)
        {
            // Shows the event's reason in an error dialog with a single OK button.
            this.dialogService.ShowMessage("Connection error", ButtonPreset.OK, DialogIcon.Error, e.Reason, Array.Empty<object>());
        }

        private void RegisterCoreServices(IServiceLocator serviceFactory)
        {
            // Factories that read fields return each field's value at the time they are invoked,
            // and the selection service is looked up again from the locator on every call.
            VeloxPluginServices.Register<IAnalyticsService>(() => this.analyticsService);
            VeloxPluginServices.Register<IAcquisitionJobDirector>(() => this.acquisitionJobDirector);
            VeloxPluginServices.Register<IConfigurationProvider>(() => this.configurationProvider);
            VeloxPluginServices.Register<ILicenseService>(() => this.licenseService);
            VeloxPluginServices.Register<ILayersManagerService>(() => this.layersManagerService);
            VeloxPluginServices.Register<ISelectionService>(() => serviceFactory.GetService<ISelectionService>());
            VeloxPluginServices.Register<IMicroscopeManager>(() => microscopeManager);
            VeloxPluginServices.Register<IDialogService>(() => this.dialogService);
            VeloxPluginServices.Register<IMixedLoggingService>(() => LoggingService.LoggingService.Instance);
            VeloxPluginServices.Register<ITranslationService>(() => this.translationService);
        }

        private void RegisterAnalyticsServices(IServiceLocator serviceFactory)
        {
            // This service and the visible layer properties service need each other: the second is
            // built with the first, which then receives the second through InjectMessyDependency
            // before either is registered.
            AnalyticsLayerDataService analyticsLayerDataService = new AnalyticsLayerDataService(serviceFactory, layersManagerService, analyticsService, configurationProvider);

            AnalyticsVisibleLayerPropertiesService analyticsVisibleLayerService = new AnalyticsVisibleLayerPropertiesService(
                new VisibleLayerDataCache<AnalyticsVisibleLayerProperties>(PluginGuid, serviceFactory),
                layersManagerService,
                analyticsLayerDataService,
                applicationService,
                stitchingService);
            analyticsLayerDataService.InjectMessyDependency(analyticsVisibleLayerService);

            VeloxPluginServices.Register<IAnalyticsVisibleLayerPropertiesService>(() => analyticsVisibleLayerService);
            VeloxPluginServices.Register<IAnalyticsLayerDataService>(() => analyticsLayerDataService);
            // These two factories build a new instance on every call instead of sharing one.
            VeloxPluginServices.Register<IAnalyticsDatasetStorageService>(() => new AnalyticsDatasetStorageService());

            VeloxPluginServices.Register<ITemplateService>(() => new TemplateService());
        }

        private void AddControls(IUIPopulationService uiPopulation)
        {
            // No controls are added in the offline viewer or without an analytics license.
            if (applicationService.IsOfflineViewer)
            {
                return;
            }

            if (!IsAnalyticsLicensed)
            {
                return;
            }

            VeloxSettingsView view = new VeloxSettingsView();
            VeloxSettingsViewModel viewModel = new VeloxSettingsViewModel(veloxSettings);
            view.DataContext = viewModel;
            uiPopulation.AddControl(new SettingsTabControlPlugin(view, PluginGuid, "SettingsTab.Velox", viewModel));

            uiPopulation.AddControl(new QuantModeControl());

            // The setup tab and status bar follow IsVeloxEnabled only as it stands at this call; a
            // later change does not add or remove them here.
            if (veloxSettings.IsVeloxEnabled)
            {
                uiPopulation.AddControl(new VeloxSetupTabControl(veloxSettings));
                uiPopulation.AddControl(new Controls.ConnectionStatusControl.StatusBarControl(new Controls.ConnectionStatusControl.ConnectionStatusView() { DataContext = new Controls.ConnectionStatusControl.ConnectionStatusViewModel(veloxService.VeloxManager) }, this.PluginGuid));
            }
        }

        private void SubscribeToVeloxSettings(IVeloxSettings replacementSettings)
        {
            lock (this.lockVeloxSettings)
            {
                // Detaching first stops the replaced object from still triggering saves; on the
                // first call the field is null, so there is nothing to detach.
                if (this.veloxSettings != null)
                {
                    veloxSettings.PropertyChanged -= this.VeloxSettings_PropertyChanged;
                }

                this.veloxSettings = replacementSettings;

                veloxSettings.PropertyChanged += this.VeloxSettings_PropertyChanged;
            }
        }

        private void VeloxSettings_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any property change saves the whole current settings object, not just the changed
            // property.
            configurationProvider.StoreSettings(PluginGuid, this.veloxSettings);
        }
    }
}
