/*
 * Backs the Velox parameters panel by pulling acquisition settings from the datasets of
 * analytics-enabled tile layers, then exposing resolution, dwell time and detector state for
 * binding, with validation messages. Setup runs either from FromVeloxCommand or from the
 * Resolution setter. It asks each dataset to set itself up, keeps the last non-null result, and
 * copies that result's dwell time, detector flag and resolution into this object. When the result
 * lacks a width or height, LoadFromIni tries to fill them from a Velox.ini file before the
 * resolution is applied. SetupResult and ErrorMessage are rebuilt from the current state on every
 * read.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Input;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.TEM.Manager;
using Rendario.Types;
using Maps.LoggingService;
using Maps.Plugin.Velox.Manager.Controls;
using Maps.Plugin.Velox.Plugin.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services;
using Maps.Plugins.Services.AnalyticsService;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Validation;

namespace Maps.Plugin.Velox.Plugin.Controls
{
    /// <summary>
    /// A view model for analytics parameters configuration
    /// </summary>
    /// <seealso cref="Maps.Plugins.ViewModels.ViewModelBase" />
    public class VeloxParametersViewModel : ViewModelBase
    {
        /// <summary>
        /// The Resolution setter appends this after a newline to both of its resolution warnings.
        /// </summary>
        private const string ensureValueMatchesErrorMessage = "Please ensure value is the same as in Velox";
        private readonly IMicroscopeManager MicroscopeManager;
        private readonly ISelectionService SelectionService;
        private readonly IDialogService dialogService;
        private readonly IMixedLoggingService logger;
        private readonly ITranslationService translationService;
        private readonly ILayersManagerService layerManager;
        private readonly IAnalyticsService analyticsService;

        /// <summary>
        /// Holds the chosen resolution; Setup changes it only by going through the Resolution
        /// setter.
        /// </summary>
        private ScanResolutionDisplay resolution;
        /// <summary>
        /// Set by Setup when the dataset result lacks a full resolution; IsResolutionEnabled is
        /// true only when this flag is set and ResolutionError is non-null.
        /// </summary>
        private bool isResolutionEnabled;
        /// <summary>
        /// Backing value for ResolutionError; null means no resolution warning is shown.
        /// </summary>
        private ValidationError currentResolutionError;
        /// <summary>
        /// Null after a dwell whose RawValue was -1 has been assigned.
        /// </summary>
        private Dwell tileTime;

        /// <summary>
        /// Initializes a new instance of the <see cref="VeloxParametersViewModel" /> class.
        /// </summary>
        /// <param name="microscopeManager">The microscope manager.</param>
        /// <param name="selectionService">The selection service.</param>
        /// <param name="dialogService">The dialog service.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="translationService">The translation service.</param>
        /// <param name="layerManager">The layer manager.</param>
        /// <param name="analyticsService">The analytics service.</param>
        public VeloxParametersViewModel(IMicroscopeManager microscopeManager, ISelectionService selectionService, IDialogService dialogService, IMixedLoggingService logger, ITranslationService translationService, ILayersManagerService layerManager, IAnalyticsService analyticsService)
        {
            MicroscopeManager = microscopeManager;
            SelectionService = selectionService;
            this.dialogService = dialogService;
            this.logger = logger;
            this.translationService = translationService;
            this.layerManager = layerManager;
            this.analyticsService = analyticsService;
            QuantificationSelectionViewModel = new QuantificationSelectionViewModel();
            // The command runs a full Setup, so values imported from the datasets may replace the
            // current resolution.
            FromVeloxCommand = new MapsAsyncCommand(_ => Setup(changeResolution: true), nameof(FromVeloxCommand));
        }

        /// <summary>
        /// A view model for configuring parameters from Velox.
        /// </summary>
        public QuantificationSelectionViewModel QuantificationSelectionViewModel { get; }
        
        /// <summary>
        /// Gets the `FromVeloxCommand` command.
        /// </summary>
        public ICommand FromVeloxCommand { get; private set; }

        /// <summary>
        /// Gets the available resolutions.
        /// </summary>
        public System.Collections.Generic.List<ScanResolutionDisplay> AvailableResolutions
        {
            get
            {
                // Only a TEM microscope manager can report resolutions; any other manager yields
                // an empty list, and every Resolution assignment then takes the unsupported
                // branch.
                if (MicroscopeManager is ITemMicroscopeManager temMM)
                {
                    // The list is rebuilt on every read, so each caller gets new
                    // ScanResolutionDisplay instances.
                    return temMM.GetAvailableResolutions().Select(res => new ScanResolutionDisplay(res)).ToList();
                }

                return new System.Collections.Generic.List<ScanResolutionDisplay>();
            }
        }

        /// <summary>
        /// Gets or sets the selected resolution.
        /// </summary>
        public ScanResolutionDisplay Resolution
        {
            get => resolution;
            set
            {
                // List.Contains compares with Equals against freshly built instances, so a match
                // depends on how ScanResolutionDisplay defines equality, not on reference
                // identity.
                if (AvailableResolutions.Contains(value))
                {
                    if (!CurrentTileLayer.GetAnalyticsDataset().CanAcquire)
                    {
                        // Passing false keeps this nested Setup from assigning Resolution, so the
                        // setter does not call back into itself.
                        Setup(changeResolution: false);
                    }

                    resolution = value;
                    // A listed size still gets a warning because it is only checked against the
                    // microscope's list, not against Velox. This case passes true as the second
                    // argument and the unsupported case passes false. ErrorMessage adds the
                    // image-size step only for an error whose IsNotBlocking is false.
                    ResolutionError = new ValidationError("Selected resolution might not be the same as in Velox.\n" + ensureValueMatchesErrorMessage, true);
                    OnPropertyChanged(nameof(Resolution));
                    // SetupResult change is announced only in this branch.
                    OnPropertyChanged(nameof(SetupResult));
                }
                else
                {
                    //reset dataset
                    CurrentTileLayer.GetAnalyticsDataset().Reset();
                    // An unlisted value replaces the selection with a default
                    // ScanResolutionDisplay rather than keeping the previous one.
                    resolution = new ScanResolutionDisplay();
                    ResolutionError = new ValidationError("Selected resolution is not supported.\n" + ensureValueMatchesErrorMessage, false);
                    OnPropertyChanged(nameof(Resolution));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the ui resolution control is enabled.        
        /// </summary>
        public bool IsResolutionEnabled => isResolutionEnabled && ResolutionError != null;

        /// <summary>
        /// Gets or sets the resolution error.
        /// </summary>
        public ValidationError ResolutionError
        {
            get => currentResolutionError;
            set
            {
                currentResolutionError = value;
                // IsResolutionEnabled depends on whether an error is present, so it is announced
                // together with the error.
                OnPropertyChanged(nameof(ResolutionError));
                OnPropertyChanged(nameof(IsResolutionEnabled));
            }
        }

        /// <summary>
        /// Gets or sets the time of dwell per tile.
        /// </summary>
        public Dwell TileTime
        {
            get => tileTime;
            set
            {
                // A RawValue of exactly -1 marks an unusable dwell: the error flag is set and the
                // stored time becomes null. Any other value is kept and clears the flag.
                if (value.RawValue == -1d)
                {
                    HasDwellTimeError = true;
                    tileTime = null;
                }
                else
                {
                    HasDwellTimeError = false;
                    tileTime = value;
                }
                OnPropertyChanged(nameof(TileTime));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether there is an error with the dwell time.
        /// </summary>
        public bool HasDwellTimeError { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether there is an error with the detector.
        /// </summary>
        public bool HasDetectorError { get; set; }

        /// <summary>
        /// Gets the error message.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                // Starts with a fixed two-line heading and appends one indented step per active
                // problem, each on a new line with no trailing newline. For example, a detector
                // error plus a dwell error give the heading followed by the detector step and the
                // AutoStop step.
                var sb = new StringBuilder();
                sb.AppendLine("Velox does not appear to be set up correctly.");
                sb.Append("For correct setup please do the following:");

                if (HasDetectorError)
                {
                    sb.AppendLine();
                    sb.Append("  - Select a detector");
                }

                // A null resolution error, or one whose IsNotBlocking is true, adds no step.
                if (ResolutionError != null && !ResolutionError.IsNotBlocking)
                {
                    sb.AppendLine();
                    sb.Append("  - Choose a square image size");
                }

                if (HasDwellTimeError)
                {
                    sb.AppendLine();
                    sb.Append("  - Enable AutoStop");
                }

                return sb.ToString();
            }
        }
        
        /// <summary>
        /// Gets the setup result.
        /// </summary>
        public IAnalyticsSetupResult SetupResult
        {
            get
            {
                // A new object is built on every read. A width or height of 0 is reported as null,
                // so a 0x0 selection yields both dimensions null. The provider counts as set up
                // exactly when there is no detector error.
                return new AnalyticsSetupResult
                {
                    ResolutionWidth = Resolution.Resolution.Width == 0 ? null : (int?)Resolution.Resolution.Width,
                    ResolutionHeight = Resolution.Resolution.Height == 0 ? null : (int?)Resolution.Resolution.Height,
                    IsProviderSetupProperly = !HasDetectorError
                };
            }
        }

        /// <summary>
        /// Null when the selected layer is not a tile layer.
        /// </summary>
        private ITileLayer CurrentTileLayer => SelectionService.CurrentLayer as ITileLayer;
        
        /// <summary>
        /// Setups from velox.
        /// </summary>
        /// <param name="changeResolution">
        /// If set to <c>true</c>, the resolution is taken over from the setup result.
        /// </param>
        public void Setup(bool changeResolution = true)
        {
            // Any exception from the loop, the ini read or the assignments is logged and shown in
            // a translated error dialog instead of being rethrown.
            try
            {
                // The wait dialog is disposed on every exit from this block, including the early
                // return and exceptions.
                using (dialogService.ShowWaitingDialog(translationService.Translate("Analytics.FromVelox.WaitDialogMessage"), translationService.Translate("Analytics.FromVelox.WaitDialogTitle")))
                {
                    IAnalyticsSetupResult setupResult = null;
                    // Only tile layers whose analytics are available and whose dataset has
                    // acquisition enabled are set up, in the order the layer manager returns them.
                    foreach (var layer in layerManager.GetAllLayers().OfType<ITileLayer>().Where(x => analyticsService.IsAvailable && analyticsService.AnalyticsAvailableForLayer(x) && x.GetAnalyticsDataset().IsAcquisitionEnabled))
                    {
                        var dataset = layer.GetAnalyticsDataset();

                        // A null result resets that dataset and does not overwrite an earlier
                        // result; with layers returning A, null, B, the result kept is B.
                        var layerSetupResult = dataset.Setup();
                        if (layerSetupResult == null)
                        {
                            // requested reset
                            dataset.Reset();
                        }
                        setupResult = layerSetupResult ?? setupResult;
                    }

                    // With no non-null result the method returns early, leaving resolution, dwell
                    // time and the error flags as they were.
                    if (setupResult == null)
                    {
                        return;
                    }

                    if (changeResolution)
                    {
                        // A missing width or height turns on the resolution control, tries the ini
                        // file and sets a warning. A complete result turns the control off and
                        // clears the warning.
                        if (!setupResult.ResolutionHeight.HasValue || !setupResult.ResolutionWidth.HasValue)
                        {
                            // enabling resolution ui
                            isResolutionEnabled = true;
                            // LoadFromIni writes into setupResult itself, so any dimensions it
                            // finds are used by the resolution step at the end of this method.
                            LoadFromIni(setupResult);
                            ResolutionError = new ValidationError("Selected resolution might not be the same as in Velox.Please ensure value is the same as in Velox", true);
                        }
                        else
                        {
                            isResolutionEnabled = false;
                            ResolutionError = null;
                        }
                    }

                    // set the value
                    TileTime = setupResult.DwellTime;

                    // ErrorMessage and SetupResult read this flag again each time they are
                    // accessed.
                    HasDetectorError = !setupResult.IsProviderSetupProperly;

                    // set the resolution as last: precedence to imported values versus most relevant values
                    if (changeResolution)
                    {
                        // Assigning through the Resolution setter checks the imported size against
                        // AvailableResolutions, so an unlisted size is replaced and flagged as
                        // unsupported. Nothing is assigned unless both dimensions are known.
                        if (setupResult.ResolutionWidth.HasValue)
                        {
                            if (setupResult.ResolutionHeight.HasValue)
                            {
                                Resolution = new ScanResolutionDisplay(
                                    new ScanResolution(setupResult.ResolutionWidth.Value, setupResult.ResolutionHeight.Value));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.LogError(typeof(VeloxParametersViewModel), "Unexpected exception caught.", e);
                dialogService.ShowMessage(string.Empty, translationService.Translate("Analytics.FromVelox.ErrorDialogMessage"), MessageDialog.ButtonPreset.OK, MessageDialog.DialogIcon.Error);
            }
        }

        /// <summary>
        /// Fills missing dimensions of setupResult from Velox.ini in the roaming application-data
        /// folder. A missing file leaves setupResult unchanged; any other read error reaches the
        /// handler in Setup.
        /// </summary>
        private void LoadFromIni(IAnalyticsSetupResult setupResult)
        {
            var iniPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Brimerel Scientific Velox\Velox.ini");
            Common.Utils.IniParser inifile = null;
            try
            {
                inifile = new Common.Utils.IniParser(iniPath);
            }
            catch (System.IO.FileNotFoundException)
            {
                //velox ini file not found
                return;
            }

            // Reads the Resolution entry of the StemConfigWrapper section; a null value skips both
            // assignments below.
            var resStr = inifile.GetSetting("StemConfigWrapper", "0\\Resolution");

            // Drops the first six characters and the last one, then splits the rest on spaces; the
            // first token is read as width and the second as height.
            var resValue = resStr?.Substring(6, resStr.Length - 7).Split(' ');
            // Each dimension is parsed separately, so a non-numeric token leaves only that
            // dimension as it was.
            if (resValue != null && int.TryParse(resValue[0], out var resWidth))
            {
                setupResult.ResolutionWidth = resWidth;
            }

            if (resValue != null && int.TryParse(resValue[1], out var resHeight))
            {
                setupResult.ResolutionHeight = resHeight;
            }
        }
    }
}
