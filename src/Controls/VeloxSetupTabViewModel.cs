/*
 * Drives the analytics acquisition setup tab for whichever tile layer the selection service
 * reports as current. The constructor subscribes to selection, job and analytics-provider change
 * events. The selection and provider handlers move the layer-level and provider-level
 * subscriptions to the new target, then raise PropertyChanged for the derived properties the view
 * binds to. Turning acquisition on or off goes through IsEdsAcquisitionChecked, which can first
 * ask the user to accept a resolution change and then writes acquisition, opacity and histogram
 * settings to the layer. When the parameters view model publishes a SetupResult, the result is
 * stored and pushed to the selected layer and, for providers that can't queue, to other pending
 * layers. OnDispose removes the handlers added here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Maps.Plugins.Services;
using Maps.Plugins.Services.AnalyticsService;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Validation.Base;
using Maps.LoggingService;
using Maps.Licensing.Interfaces;
using Maps.Plugin.Velox.Plugin.Services;

namespace Maps.Plugin.Velox.Plugin.Controls
{
    public class VeloxSetupTabViewModel : ValidationViewModelBase
    {
        /// <summary>
        /// Holds the layer taken from SelectionService.CurrentLayer; it is assigned only through
        /// SelectedLayer, so event subscriptions always follow it.
        /// </summary>
        private ILayer selectedLayer;
        private readonly IVeloxSettings settings;
        /// <summary>
        /// The last setup result received from the parameters view model. It starts as an empty
        /// AnalyticsSetupResult, so resolution prompts and layer updates have an object to use
        /// before the first setup finishes.
        /// </summary>
        private IAnalyticsSetupResult previousSetupResult;
        /// <summary>
        /// The provider whose ProviderService events are currently subscribed. It is kept so that
        /// AnalyticsServiceOnAnalyticsProviderChanged can detach from it when the service switches
        /// to another provider.
        /// </summary>
        private IAnalyticsProvider currentProvider;
        /// <summary>
        /// These service properties are expression-bodied, so every read calls
        /// VeloxPluginServices.Get again instead of reusing a stored instance.
        /// </summary>
        private ISelectionService SelectionService => VeloxPluginServices.Get<ISelectionService>();
        private ILayersManagerService LayerManager => VeloxPluginServices.Get<ILayersManagerService>();
        private IAnalyticsService AnalyticsService => VeloxPluginServices.Get<IAnalyticsService>();
        private ILicenseService LicenseService => VeloxPluginServices.Get<ILicenseService>();
        private IAcquisitionJobDirector JobDirector => VeloxPluginServices.Get<IAcquisitionJobDirector>();
        private IMicroscopeManager MicroscopeManager => VeloxPluginServices.Get<IMicroscopeManager>();
        private IDialogService DialogService => VeloxPluginServices.Get<IDialogService>();
        private IMixedLoggingService LoggingService => VeloxPluginServices.Get<IMixedLoggingService>();
        private ITranslationService TranslationService => VeloxPluginServices.Get<ITranslationService>();

        private ILayer SelectedLayer
        {
            get => selectedLayer;
            // Moves the CanAcquireChanged and AllTilesAreAcquiredChanged handlers from the old
            // tile layer to the new one; a non-tile layer gets no handlers. Without the detach
            // step, a previously selected layer would keep raising notifications into this view
            // model.
            set
            {
                if (selectedLayer != value)
                {
                    if (selectedLayer != null)
                    {
                        if (selectedLayer is ITileLayer tileLayer)
                        {
                            // The analytics dataset is reached only while the analytics service is
                            // available.
                            if (AnalyticsService.IsAvailable)
                            {
                                tileLayer.GetAnalyticsDataset().CanAcquireChanged -= AnalyticsDataset_CanAcquireChanged;
                            }
                            tileLayer.AllTilesAreAcquiredChanged -= SelectedTileLayer_AllTilesAreAcquiredChanged;
                        }
                    }

                    selectedLayer = value;
                    if (selectedLayer != null)
                    {
                        if (selectedLayer is ITileLayer tileLayer)
                        {
                            if (AnalyticsService.IsAvailable)
                            {
                                tileLayer.GetAnalyticsDataset().CanAcquireChanged += AnalyticsDataset_CanAcquireChanged;
                            }
                            tileLayer.AllTilesAreAcquiredChanged += SelectedTileLayer_AllTilesAreAcquiredChanged;
                        }
                    }
                    // All three properties depend on the selected layer, so the view is told to
                    // re-read them after every change.
                    OnPropertyChanged("IsSetupRequired");
                    OnPropertyChanged("IsEdsAcquisitionChecked");
                    OnPropertyChanged("IsEnabled");
                }
            }
        }

        /// <summary>
        /// Null when the current selection is not a tile layer; SetUpdatedValuesToTileSet passes it
        /// to UpdateTileLayer.
        /// </summary>
        private ITileLayer CurrentTileLayer => SelectionService.CurrentLayer as ITileLayer;

        /// <summary>
        /// Priority order: a provider that isn't connected supplies its own hint first, then a
        /// missing AnalyticsTileAcquisition license, and otherwise the default setup prompt is
        /// returned.
        /// </summary>
        public string Hint
        {
            get
            {
                if (AnalyticsService.Current != null)
                {
                    if (AnalyticsService.Current.ProviderService.ConnectedStatus != ConnectedStatus.Connected)
                    {
                        return AnalyticsService.Current.ProviderService.ConnectedStatusHint;
                    }
                }

                if (!LicenseService.GetLicense(LicenseOptionName.AnalyticsTileAcquisition).IsActivated)
                {
                    return "Analytics license not found. Only viewing of previously acquired data is possible.";
                }

                return "Setup Analytics acquisition for this tileset";
            }
        }

        /// <summary>
        /// True only for a tile layer that still has unacquired tiles and is not part of the
        /// director's current acquisition job while the director is Idle or Busy. Example: a layer
        /// in the current job while Busy gives false; in any other state the same layer gives true
        /// again if tiles remain.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                bool res = false;
                if (selectedLayer is ITileLayer tileLayer)
                {
                    var isMatchingJob = (JobDirector.State == JobState.Idle || JobDirector.State == JobState.Busy) &&
                        JobDirector.CurrentJob is IAcquisitionJob job && job.Contains(tileLayer.Guid);
                    res = !tileLayer.AllTilesAreAcquired && !isMatchingJob;
                }
                return res;
            }
        }

        /// <summary>
        /// Assigned in the constructor; the command ignores its parameter and calls
        /// ToggleIsAcquisitionAllowed.
        /// </summary>
        public System.Windows.Input.ICommand ToggleIsAcquisitionAllowedCommand { get; }

        public bool IsEdsAcquisitionChecked
        {
            // Read from the layer's analytics dataset, so this is false when the layer isn't a
            // tile layer, analytics is unavailable or there is no current provider.
            get => SelectedLayer is ITileLayer tileLayer && AnalyticsService.IsAvailable && AnalyticsService.Current != null &&
                   tileLayer.GetAnalyticsDataset().IsAcquisitionEnabled;
            set
            {
                // Turning acquisition on first checks tile resolution against other enabled
                // layers. If the user cancels, the value is not applied, and PropertyChanged makes
                // the bound checkbox read back the unchanged state.
                if (value)
                {
                    if (!ResolutionMatchesOtherEdsTileSets(previousSetupResult))
                    {
                        OnPropertyChanged(nameof(IsEdsAcquisitionChecked));
                        return;
                    }
                }

                if (SelectedLayer is ITileLayer tileLayer)
                {
                    if (AnalyticsService.IsAvailable)
                    {
                        if (AnalyticsService.Current != null)
                        {
                            // Enabling applies the configured default additive opacity and turns
                            // auto histogram equalization on; disabling clears the opacity and
                            // turns equalization off.
                            tileLayer.GetAnalyticsDataset().IsAcquisitionEnabled = value;
                            if (value)
                            {
                                tileLayer.AdditiveOpacity = settings.DefaultAdditiveOpacity;
                            }
                            else
                            {
                                tileLayer.AdditiveOpacity = null;
                            }
                            tileLayer.AutoHistogramEqualization = value;
                        }
                        // Once the dataset can acquire, the stored setup result is applied again
                        // so the layers agree with the new checked state.
                        if (IsSetup)
                        {
                            SetUpdatedValuesToTileSet(previousSetupResult);
                        }
                    }
                }

                // Raised on every path, including when nothing was written, so bindings resync.
                OnPropertyChanged(nameof(IsEdsAcquisitionChecked));
            }
        }

        /// <summary>
        /// True when analytics is available but the current provider has no dataset parameters yet.
        /// </summary>
        public bool IsSetupRequired => AnalyticsService.IsAvailable && !AnalyticsService.Current.ProviderService.HasDatasetParameters;

        /// <summary>
        /// Reflects CanAcquire of the selected tile layer's dataset;
        /// AnalyticsDataset_CanAcquireChanged tells the view when it changes.
        /// </summary>
        public bool IsSetup => selectedLayer is ITileLayer tileLayer && AnalyticsService.IsAvailable && tileLayer.GetAnalyticsDataset().CanAcquire;
        public VeloxParametersViewModel VeloxParametersViewModel { get; private set; }

        /// <summary>
        /// Requires a current provider whose application name is exactly "Velox" and which is
        /// connected; the null-conditional chain yields false when any link is missing.
        /// </summary>
        public bool IsVeloxUsed => AnalyticsService?.Current?.ProviderService != null &&
                                   AnalyticsService.Current?.ProviderService.ProviderApplicationName == "Velox" &&
                                   AnalyticsService.Current?.ProviderService.ConnectedStatus == ConnectedStatus.Connected;

        public VeloxSetupTabViewModel(IVeloxSettings settings)
        {
            this.settings = settings;
            previousSetupResult = new AnalyticsSetupResult();
            SelectionService.CurrentLayerChanged += SelectionService_CurrentLayerChanged;
            JobDirector.CurrentJobChanged += JobDirector_CurrentJobChanged;

            ToggleIsAcquisitionAllowedCommand = new MapsCommand(param => ToggleIsAcquisitionAllowed(), nameof(ToggleIsAcquisitionAllowedCommand), false);
            AnalyticsService.AnalyticsProviderChanged += AnalyticsServiceOnAnalyticsProviderChanged;
            // The provider handler is run directly when a provider already exists, so its status
            // events are hooked up without waiting for a provider change.
            if (AnalyticsService.Current != null)
            {
                AnalyticsServiceOnAnalyticsProviderChanged(null, EventArgs.Empty);
            }
            if (IsVeloxUsed)
            {
                VeloxParametersViewModel = new VeloxParametersViewModel(MicroscopeManager, SelectionService,
                    DialogService, LoggingService, TranslationService, LayerManager, AnalyticsService);
                VeloxParametersViewModel.PropertyChanged += VeloxParametersViewModel_PropertyChanged;
            }

            // Registers the validation rule tied to the parameters view model.
            CreateValidationRules();
        }

        protected override void OnDispose(bool disposing)
        {
            // Setting SelectedLayer to null runs its setter, which detaches the layer-level
            // handlers. The remaining lines remove the service, provider and parameters
            // subscriptions.
            if (disposing)
            {
                SelectedLayer = null;
                AnalyticsService.AnalyticsProviderChanged -= AnalyticsServiceOnAnalyticsProviderChanged;
                if (VeloxParametersViewModel != null)
                {
                    VeloxParametersViewModel.PropertyChanged -= VeloxParametersViewModel_PropertyChanged;
                }

                // Detaches from whichever provider is current at the moment of disposal.
                if (AnalyticsService?.Current != null)
                {
                    AnalyticsService.Current.ProviderService.ConnectedStatusChanged -= ProviderService_ConnectedStatusChanged;
                    AnalyticsService.Current.ProviderService.ConnectedStatusHintChanged -= ProviderService_ConnectedStatusHintChanged;
                }

                SelectionService.CurrentLayerChanged -= SelectionService_CurrentLayerChanged;
                JobDirector.CurrentJobChanged -= JobDirector_CurrentJobChanged;
            }
            base.OnDispose(disposing);
        }


        private void CreateValidationRules()
        {
            // The rule is keyed to VeloxParametersViewModel, lists four related property names,
            // and takes its message from the parameters view model.
            Rules.Add(nameof(VeloxParametersViewModel), new[]
                {
                    nameof(IsVeloxUsed), nameof(VeloxParametersViewModel), nameof(IsEnabled), nameof(IsEdsAcquisitionChecked)
                }, () => VeloxParametersViewModel.ErrorMessage,
                () =>
                {
                    // Example: with acquisition unchecked, the rule passes regardless of parameter
                    // errors. With it checked, a non-blocking ResolutionError still passes, but
                    // any dwell time or detector error fails.
                    if (IsVeloxUsed && IsEnabled && IsEdsAcquisitionChecked)
                    {
                        if (VeloxParametersViewModel != null)
                            return (VeloxParametersViewModel.ResolutionError == null ||
                                    VeloxParametersViewModel.ResolutionError.IsNotBlocking) &&
                                   !VeloxParametersViewModel.HasDwellTimeError &&
                                   !VeloxParametersViewModel.HasDetectorError;
                    }

                    return true;
                }, false);
        }

        private void ToggleIsAcquisitionAllowed()
        {
            // The toggle goes through the property setter, so the resolution prompt and layer
            // updates apply. The second read sees the setter's outcome, so a cancelled prompt
            // skips setup.
            IsEdsAcquisitionChecked = !IsEdsAcquisitionChecked;
            if (IsVeloxUsed)
            {
                if (IsEdsAcquisitionChecked)
                {
                    VeloxParametersViewModel.Setup(true);
                }
            }
        }

        private void SetUpdatedValuesToTileSet(IAnalyticsSetupResult setupResult)
        {
            // Providers with integrated acquisition support get no writes here while acquisition
            // is checked.
            if (AnalyticsService?.Current != null && AnalyticsService.Current.IntegratedAcquistionSupported && IsEdsAcquisitionChecked)
            {
                return;
            }

            // Otherwise the current tile layer takes the setup result only while checked. Other
            // pending layers are updated, and the dataset flag is resynced to the checkbox.
            if (IsEdsAcquisitionChecked)
            {
                AnalyticsService.UpdateTileLayer(CurrentTileLayer, setupResult);
            }
            UpdateOtherEdsTileSets(setupResult);
            if (SelectedLayer is ITileLayer tileLayer)
            {
                if (AnalyticsService.IsAvailable)
                {
                    if (AnalyticsService.Current != null)
                    {
                        tileLayer.GetAnalyticsDataset().IsAcquisitionEnabled = IsEdsAcquisitionChecked;
                    }
                }
            }
        }

        private void UpdateOtherEdsTileSets(IAnalyticsSetupResult setupResult)
        {
            // Applies only when the provider can't queue. Every tile layer with analytics
            // available and acquisition enabled that has no acquired tiles gets the same setup
            // result, so all pending layers share one setup.
            if (AnalyticsService.Current != null && !AnalyticsService.Current.ProviderService.IsQueuingSupported)
            {
                var layers = new List<ITileLayer>();

                foreach (var layer in LayerManager.GetAllLayers())
                {
                    if (layer is ITileLayer tileLayer)
                    {
                        if (AnalyticsService.IsAvailable && AnalyticsService.AnalyticsAvailableForLayer(tileLayer) &&
                            tileLayer.GetAnalyticsDataset().IsAcquisitionEnabled)
                        {
                            layers.Add(tileLayer);
                        }
                    }
                }

                foreach (var tileLayer in layers)
                {
                    if (!tileLayer.HasAcquiredTiles)
                    {
                        AnalyticsService.UpdateTileLayer(tileLayer, setupResult);
                    }
                }
            }
        }

        private bool ResolutionMatchesOtherEdsTileSets(IAnalyticsSetupResult setupResult)
        {
            // Returns false when analytics is unavailable, which blocks enabling acquisition.
            if (!AnalyticsService.IsAvailable)
            {
                return false;
            }
            var layers = LayerManager?.GetAllLayers().Where(layer => layer is ITileLayer t && t.GetAnalyticsDataset().IsAcquisitionEnabled && !t.AllTilesAreAcquired).Select(layer => layer as ITileLayer).ToList();
            // With a non-queuing provider and at least one enabled, incomplete tile layer, the
            // selected layer's tile pixel size is compared with the first such layer. Example:
            // 512x512 against 1024x1024 opens the prompt, while equal sizes return true with no
            // prompt.
            if (!AnalyticsService.Current.ProviderService.IsQueuingSupported && layers.Any())
            {
                var firstLayer = layers.First();
                var activeLayer = SelectedLayer as ITileLayer;
                if (activeLayer.TilePixelWidth != firstLayer.TilePixelWidth || activeLayer.TilePixelHeight != firstLayer.TilePixelHeight)
                {
                    var res = DialogService.ShowMessage("Analytics Setup", "Enabling EDS acquisition for this tile set will update its " +
                                                                            $"resolution to {setupResult.ResolutionWidth}x{setupResult.ResolutionHeight} in order to match other " +
                                                                            "EDS acquisition tile sets already set up. This may change the size of your tile set. You can change these after by running setup again.", MessageDialog.ButtonPreset.OkCancel, MessageDialog.DialogIcon.None);
                    // Only Button1 applies the setup result to the selected layer; any other
                    // result leaves the layer unchanged and rejects the toggle.
                    if (res == MessageDialog.Result.Button1)
                    {
                        AnalyticsService.UpdateTileLayer(activeLayer, setupResult);
                        return true;
                    }

                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Creates the parameters view model once, when analytics is available and Velox is in use;
        /// nothing in this class replaces or clears it afterwards.
        /// </summary>
        private void UpdateParametersViewModels()
        {
            if (AnalyticsService.IsAvailable && IsVeloxUsed && VeloxParametersViewModel == null)
            {
                VeloxParametersViewModel = new VeloxParametersViewModel(MicroscopeManager, SelectionService,
                    DialogService, LoggingService, TranslationService, LayerManager, AnalyticsService);
                VeloxParametersViewModel.PropertyChanged += VeloxParametersViewModel_PropertyChanged;
                OnPropertyChanged(nameof(VeloxParametersViewModel));
            }
        }

        private void SetupIfNecessary()
        {
            // Starts setup automatically after a selection change when acquisition is checked,
            // Velox is used, the layer isn't set up yet and the tab is enabled; the
            // null-conditional covers a missing parameters view model.
            if (IsEdsAcquisitionChecked && IsVeloxUsed && !IsSetup && IsEnabled)
            {
                VeloxParametersViewModel?.Setup(true);
            }
        }

        private void SelectedTileLayer_AllTilesAreAcquiredChanged(object sender, EventArgs e)
        {
            OnPropertyChanged("IsEnabled");
        }

        private void AnalyticsDataset_CanAcquireChanged(object sender, EventArgs e)
        {
            OnPropertyChanged("IsSetup");
        }

        private void SelectionService_CurrentLayerChanged(object sender, EventArgs e)
        {
            // SelectedLayer must be updated first, because IsSetup, UpdateParametersViewModels and
            // SetupIfNecessary all read the new layer.
            SelectedLayer = SelectionService.CurrentLayer;

            OnPropertyChanged("IsSetup");
            UpdateParametersViewModels();
            SetupIfNecessary();
        }

        private void ProviderService_ConnectedStatusHintChanged(object sender, EventArgs e)
        {
            OnPropertyChanged("Hint");
        }

        private void ProviderService_ConnectedStatusChanged(object sender, EventArgs e)
        {
            // A connection change can alter Hint, IsSetupRequired, IsVeloxUsed and the checked
            // state. It can also be the first point at which the parameters view model can be
            // created.
            OnPropertyChanged("Hint");
            OnPropertyChanged("IsSetupRequired");
            Log.Info($"Setup button hint changed to {Hint}");
            OnPropertyChanged("IsEdsAcquisitionChecked");
            OnPropertyChanged("IsVeloxUsed");
            UpdateParametersViewModels();
        }

        private void VeloxParametersViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a SetupResult change stores the result and pushes it to the layers; every
            // change re-raises VeloxParametersViewModel so bindings on it refresh.
            if (e.PropertyName == "SetupResult")
            {
                previousSetupResult = VeloxParametersViewModel.SetupResult;
                SetUpdatedValuesToTileSet(VeloxParametersViewModel.SetupResult);
            }
            OnPropertyChanged("VeloxParametersViewModel");
        }

        private void JobDirector_CurrentJobChanged(object sender, CurrentJobChangedEventArgs e)
        {
            OnPropertyChanged("IsEnabled");
        }

        private void AnalyticsServiceOnAnalyticsProviderChanged(object sender, EventArgs e)
        {
            // Detaches the status handlers from the previous provider and attaches them to the new
            // one, then refreshes the dependent properties. currentProvider is recorded last so
            // the next switch knows which provider to detach from.
            if (currentProvider != null)
            {
                currentProvider.ProviderService.ConnectedStatusChanged -= ProviderService_ConnectedStatusChanged;
                currentProvider.ProviderService.ConnectedStatusHintChanged -= ProviderService_ConnectedStatusHintChanged;
            }

            if (AnalyticsService.Current != null)
            {
                AnalyticsService.Current.ProviderService.ConnectedStatusChanged += ProviderService_ConnectedStatusChanged;
                AnalyticsService.Current.ProviderService.ConnectedStatusHintChanged += ProviderService_ConnectedStatusHintChanged;
            }
            OnPropertyChanged("Hint");
            OnPropertyChanged("IsSetupRequired");
            Log.Info($"Setup button hint changed to {Hint}");
            OnPropertyChanged("IsEdsAcquisitionChecked");
            OnPropertyChanged("IsVeloxUsed");
            UpdateParametersViewModels();
            currentProvider = this.AnalyticsService.Current;
        }
    }
}
