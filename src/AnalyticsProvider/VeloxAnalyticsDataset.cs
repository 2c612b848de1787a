/*
 * Adapts a Velox (FDI) dataset to the host's IAnalyticsDataset contract for one map layer. The
 * constructor first loads the layer's analytics data, then finds the Velox dataset whose Id is
 * stored there or creates a new one, and only then subscribes to the Velox dataset's events. Those
 * events are re-raised with this object as sender, so consumers only ever see the adapter.
 * Acquisition goes through the Velox manager with retries, wraps the returned ids as image results
 * and updates Metadata. When processing leaves the unprocessed states, extra result files are
 * copied into the layer's workspace folder. Dispose removes the event subscriptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using Rendario.Types;
using Maps.Common.PerseusBase;
using Maps.Plugin.Velox.Manager.Exceptions;
using Maps.Plugin.Velox.Manager.Interfaces;
using Maps.Plugin.Velox.Manager.Models;
using Maps.Plugin.Velox.Plugin.Properties;
using Maps.Plugin.Velox.Plugin.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset.AnalyticsDatasetParameters;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.TileLayer.LayerData;
using Maps.Plugins.Services;
using IConfigurationProvider = Maps.Plugins.Interfaces.Services.IConfigurationProvider;
using IFdiResult = Maps.Plugin.Velox.Manager.Interfaces.IImageResult;
using IImageResult = Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset.IImageResult;
using VeloxAcquisitionState = Maps.Plugin.Velox.Manager.Interfaces.VeloxAcquisitionState;
using VeloxSetupState = Maps.Plugin.Velox.Manager.Interfaces.VeloxSetupState;

namespace Maps.Plugin.Velox.Plugin.AnalyticsProvider
{
    /// <summary>
    /// Holds three pieces of shared state: the host layer, its persisted analytics layer data
    /// (dataset Id, acquisition flag, segmentation settings name) and the live Velox dataset found
    /// through that Id.
    /// </summary>
    public class VeloxAnalyticsDataset : IAnalyticsDataset, IDisposable
    {
        #region Properties

        /// <summary>
        /// Accesses the service for interacting with velox (FDI)
        /// </summary>
        private IVeloxService VeloxService => VeloxPluginServices.Get<IVeloxService>();
          
        /// <summary>
        /// Gets the <see cref="IAnalyticsLayerDataService"/> service from <see cref="VeloxPluginServices"/>.
        /// </summary>
        /// <value>
        /// The <see cref="IAnalyticsLayerDataService"/> service
        /// </value>
        private IAnalyticsLayerDataService AnalyticsLayerDataService => VeloxPluginServices.Get<IAnalyticsLayerDataService>();

        /// <summary>
        /// Gets the <see cref="IAnalyticsDatasetStorageService"/> service from <see cref="VeloxPluginServices"/>.
        /// </summary>
        /// <value>
        /// The <see cref="IAnalyticsDatasetStorageService"/> service
        /// </value>
        private IAnalyticsDatasetStorageService AnalyticsDatasetStorageService => VeloxPluginServices.Get<IAnalyticsDatasetStorageService>();

        /// <summary>
        /// Gets the <see cref="IConfigurationProvider" /> service from <see cref="VeloxPluginServices" />.
        /// </summary>
        /// <value>
        /// The <see cref="IConfigurationProvider" /> service
        /// </value>
        private IConfigurationProvider ConfigurationProvider => VeloxPluginServices.Get<IConfigurationProvider>();

        /// <summary>
        /// Gets the <see cref="IAcquisitionJobDirector"/> of the service from <see cref="VeloxPluginServices"/>.
        /// </summary>
        /// <value>
        /// The FDI <see cref="IAcquisitionJobDirector"/>.
        /// </value>
        private IAcquisitionJobDirector JobDirector => VeloxPluginServices.Get<IAcquisitionJobDirector>();

        /// <summary>
        /// Maps each Velox acquisition state to the host state of the same name; any other value
        /// throws NotSupportedException, so a new Velox state needs a case added here.
        /// </summary>
        public AcquisitionState AcquisitionState
        {
            get
            {
                var veloxState = veloxDataset.AcquisitionReporter.AcquisitionState;
                switch (veloxState)
                {
                    case VeloxAcquisitionState.Empty:
                        return AcquisitionState.Empty;
                    case VeloxAcquisitionState.Processed:
                        return AcquisitionState.Processed;
                    case VeloxAcquisitionState.UnprocessedChanges:
                        return AcquisitionState.UnprocessedChanges;
                    case VeloxAcquisitionState.Unresolved:   
                        return AcquisitionState.Unresolved;
                    case VeloxAcquisitionState.Unprocessed:
                        return AcquisitionState.Unprocessed;
                    case VeloxAcquisitionState.ProcessingFailed:
                        return AcquisitionState.ProcessingFailed;
                    default:
                        throw new NotSupportedException();
                }
            }
        }

        public string AcquisitionDescription => veloxDataset.AcquisitionReporter.Description;

        /// <summary>
        /// Reads and writes the dataset Id stored in the layer data, so setting it changes what
        /// Save persists and which Velox dataset the next construction finds.
        /// </summary>
        public Guid Id
        {
            get { return analyticsLayerData.FdiDatasetId; }
            set { analyticsLayerData.FdiDatasetId = value; }
        }

        /// <summary>
        /// The setter raises IsAcquisitionEnabledChanged on every assignment, even when the value
        /// does not change.
        /// </summary>
        public bool IsAcquisitionEnabled
        {
            get { return analyticsLayerData.IsAcquisitionEnabled; }
            set
            {
                analyticsLayerData.IsAcquisitionEnabled = value;
                IsAcquisitionEnabledChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool CanSetup => veloxDataset.CanSetup;

        public string SetupHint => veloxDataset.SetupHint;

        /// <summary>
        /// Returns false only when the job director is INACTIVE and the Velox dataset reports it
        /// cannot acquire. While a job is running it returns true whatever the dataset reports.
        /// Each read also refreshes CanAcquireHint as a side effect: the dataset's hint when
        /// blocked, otherwise an empty string.
        /// </summary>
        public bool CanAcquire
        {
            get
            {
                if (JobDirector.State == JobState.INACTIVE && !veloxDataset.CanAcquire)
                {
                    CanAcquireHint = veloxDataset.CanAcquireHint;
                    return false;
                }

                CanAcquireHint = string.Empty;
                return true;
            }
        }

        public string CanAcquireHint { get; set; }


        /// <summary>
        /// Builds a new list on every read, in the order of the dataset's ChannelList. The metadata
        /// for each channel is looked up by its id through the dictionary indexer, so an id with no
        /// metadata entry throws. Only R, G and B are passed to FromRgb, which gives a fully opaque
        /// colour. The metadata object is cast to Dictionary&lt;string, object&gt;.
        /// </summary>
        public List<IChannel> Channels
        {
            get
            {
                var channels = new List<IChannel>();
                foreach (var channelGuid in veloxDataset.Results.ChannelList)
                {
                    var meta = veloxDataset.Results.ChannelMetadataByChannelId[channelGuid];
                    channels.Add(new Channel(new AnalyticsChannelMetadata(meta.Name, Color.FromRgb(meta.Color.R, meta.Color.G, meta.Color.B), meta.IsAdditive, (Dictionary<string, object>)meta.Metadata, meta.ChannelGroupGuid), channelGuid));
                }
                return channels;
            }
        }

        public List<IAnalyticsChannelGroup> ChannelGroups
        {
            get
            {
                var channelGroups = new List<IAnalyticsChannelGroup>();
                // The null-conditional chain makes this return an empty list when the dataset, its
                // results or the group list is missing, rather than throwing.
                if (veloxDataset?.Results?.ChannelGroupList != null)
                {
                    foreach (var group in veloxDataset.Results.ChannelGroupList)
                    {
                        channelGroups.Add(new AnalyticsChannelGroup(group.DisplayName, group.Guid));
                    }
                }
                return channelGroups;
            }
        }

        public event Action SegmentationSettingsNameChanged;

        public event EventHandler MetadataChanged;


        /// <summary>
        /// Replaced only by Acquire, and only when the first image result has non-null metadata;
        /// otherwise the previous value stays.
        /// </summary>
        public Dictionary<string, string> Metadata { get; private set; }

        /// <summary>
        /// Fixed values: this provider reports no dataset parameters and no Nanomin recipe.
        /// </summary>
        public IAnalyticsDatasetParameters DatasetParameters => null;

        public bool HasNanominRecipeSelected => false;

        public string NanominProcessingRecipe => string.Empty;

        public event EventHandler SetupHintChanged;

        public event EventHandler CanAcquireChanged;

        public event EventHandler ProcessingFinished;

        public event EventHandler ChannelListChanged;

        public event EventHandler<IImageResult> onImageResultAvailable;

        public event EventHandler AcquisitionDescriptionChanged;

        public event EventHandler IsAcquisitionEnabledChanged;

        /// <summary>
        /// Stored in the layer data, and like IsAcquisitionEnabled the setter raises its change
        /// event on every assignment.
        /// </summary>
        public string SegmentationSettingsName
        {
            get { return analyticsLayerData.SegmentationSettingsName; }
            set
            {
                analyticsLayerData.SegmentationSettingsName = value;
                SegmentationSettingsNameChanged?.Invoke();
            }
        }

        /// <summary>
        /// Uses the provider given to the constructor; when that was null, GetExtraFilesDirectory
        /// falls back to the service-resolved provider.
        /// </summary>
        public string Workspace => GetExtraFilesDirectory(configurationProvider);

        public TimeSpan EstimatedTime => veloxDataset.AcquisitionReporter.EstimatedTime;

        #endregion

        #region Fields

        /// <summary>
        /// The layer of the dataset.
        /// </summary>
        private readonly ILayer layer;

        /// <summary>
        /// The velox FDI <see cref="IVeloxDataset"/>.
        /// </summary>
        private IVeloxDataset veloxDataset;

        /// <summary>
        /// <see cref="IAnalyticsLayerData"/> of the <see cref="IAnalyticsDataset"/>
        /// </summary>
        private IAnalyticsLayerData analyticsLayerData;

        /// <summary>
        /// Optional project provider captured at construction; it is read only through Workspace.
        /// </summary>
        private readonly IConfigurationProvider configurationProvider;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="VeloxAnalyticsDataset"/> class.
        /// </summary>
        /// <param name="layer">The layer.</param>
        /// <param name="configurationProvider">The configuration provider.</param>
        public VeloxAnalyticsDataset(ILayer layer, IConfigurationProvider configurationProvider = null)
        {
            // The order matters: layer and analyticsLayerData must be set before GetVeloxDataset,
            // because it reads Id from the layer data. It may also replace analyticsLayerData, so
            // the MiningTagsAreValidChanged subscription below goes onto whichever layer data
            // instance ends up in use.
            this.layer = layer;
            this.configurationProvider = configurationProvider;
            analyticsLayerData = AnalyticsLayerDataService.GetLayerData(layer);
            GetVeloxDataset();
            analyticsLayerData.MiningTagsAreValidChanged += OnVeloxDatasetOnCanAcquireChanged;

            // Register for velox dataset events
            veloxDataset.CanAcquireChanged += OnVeloxDatasetOnCanAcquireChanged;
            // Three sources (CanAcquireChanged, CanAcquireHintChanged and
            // MiningTagsAreValidChanged) all funnel into the single CanAcquireChanged event, so
            // consumers re-read CanAcquire and its hint together.
            veloxDataset.CanAcquireHintChanged += OnVeloxDatasetOnCanAcquireChanged;
            // This lambda has no name, so Dispose cannot remove it the way it removes the named
            // handlers.
            veloxDataset.SetupHintChanged += (sender, args) => SetupHintChanged?.Invoke(this, EventArgs.Empty);
            veloxDataset.AcquisitionReporter.StateChanged += AcquisitionReporter_StateChanged;
            veloxDataset.AcquisitionReporter.DescriptionChanged += AcquisitionReporterOnDescriptionChanged;
            veloxDataset.Results.ChannelListChanged += Results_ChannelListChanged;
            veloxDataset.Results.ImageResultAvailable += Results_ImageResultAvailable;
        }

        private void OnVeloxDatasetOnCanAcquireChanged(object sender, EventArgs args)
        {
            CanAcquireChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Methods

        #region Public Methods

        /// <summary>
        /// Runs the Velox setup inside a performance log. A null result from the manager is
        /// returned as null, and then no Id parameter is added to the log.
        /// </summary>
        public IAnalyticsSetupResult Setup()
        {
            using (var performanceLog = Performance.Log("AnalyticsDatasetSetup"))
            {
                var setupResult = VeloxService.VeloxManager.SetupDataset(veloxDataset);
                if (setupResult == null)
                {
                    return null;
                }

                performanceLog?.Parameter?.Add(Id.ToString());
                // IsProviderSetupProperly is true for any dataset setup state other than None. A
                // missing time estimation gives a zero dwell, for example null becomes new
                // Dwell(TimeSpan.Zero).
                return new AnalyticsSetupResult
                {
                    ResolutionWidth = setupResult.ResolutionWidth,
                    ResolutionHeight = setupResult.ResolutionHeight,
                    IsProviderSetupProperly = veloxDataset.State != VeloxSetupState.None,
                    DwellTime = new Dwell(setupResult.TimeEstimation ?? TimeSpan.Zero)
                };
            }
        }

        /// <summary>
        /// Null-conditional, so a reset with no Velox dataset does nothing.
        /// </summary>
        public void Reset()
        {
            veloxDataset?.Reset();
        }

        /// <summary>
        /// Makes up to maxAttempts calls to the Velox manager. Only VeloxAcquisitionException is
        /// retried; any other exception leaves this method at once. After success it wraps each
        /// returned image id as a VeloxImageResult, updates Metadata and raises MetadataChanged.
        /// </summary>
        public List<IImageResult> Acquire(AcquisitionParameters acquisitionParameters)
        {
            using (Performance.Log("Analytics dataset acquire"))
            {
                Log.Info($"Acquiring on dataset {veloxDataset.Id} " +
                                   $"with parameters {{X: {acquisitionParameters.X}, Y: {acquisitionParameters.Y}, Z: {acquisitionParameters.Z}");

                List<Guid> imageIds = null;

                var currentAttemptNo = 1;
                var maxAttempts = 5;
                VeloxAcquisitionException lastException = null;
                // Example: if attempts 1 to 5 all throw VeloxAcquisitionException,
                // currentAttemptNo ends at 6 and the loop exits with lastException set. If attempt
                // 3 succeeds, lastException is cleared and the loop breaks.
                while (currentAttemptNo <= maxAttempts)
                {
                    try
                    {
                        imageIds = VeloxService.VeloxManager.AcquireDataset(veloxDataset, new VeloxAcquisitionParameters
                        {
                            X = acquisitionParameters.X,
                            Y = acquisitionParameters.Y,
                            Z = acquisitionParameters.Z,
                        });

                        // Success -> break
                        lastException = null;
                        break;
                    }
                    catch (VeloxAcquisitionException ex)
                    {
                        Log.Error("Error trying to perform FDI acquisition job: " + ex.Message + "\n\n" + $"Attempt {currentAttemptNo} out of {maxAttempts}", ex);
                        lastException = ex;
                        currentAttemptNo++;
                    }
                }

                // A non-null lastException means every attempt failed. It is rethrown as a general
                // Exception whose message names the tile X and Y, and the Velox recommendation is
                // appended when one is present.
                if (lastException != null)
                {
                    var stringBuilder = new System.Text.StringBuilder();
                    stringBuilder.Append($"Failed to successfully complete acquisition on tile ({acquisitionParameters.X}, {acquisitionParameters.Y}) after {maxAttempts} attempts.");
                    if (!string.IsNullOrEmpty(lastException.Recommendation))
                    {
                        stringBuilder.Append("\n\n" + lastException.Recommendation);
                    }
                    throw new Exception(stringBuilder.ToString(), lastException);
                }

                // Reached only after a call that did not throw. A null id list from the manager is
                // treated as an error, but an empty list is not: it yields zero results.
                if (imageIds == null)
                {
                    var processingComponent = "\"" + VeloxService.ProviderApplicationName + "\"";
                    Log.Info("Acquisition finished for " + processingComponent + ". result: null");
                    throw new InvalidOperationException(
                        $"No images from Acquisition for X, Y, Z ({acquisitionParameters.X}, {acquisitionParameters.Y}, {acquisitionParameters.Z}). " +
                        $"Please check if any images are acquired by {processingComponent}.");
                }

                Log.Info($"Acquisition finished with {imageIds.Count} results: {string.Join(", ", imageIds)}");

                var imageResults = new List<IImageResult>();
                foreach (Guid image in imageIds)
                {
                    Log.Info($"Getting image result {image}...");
                    imageResults.Add(new VeloxImageResult(veloxDataset.Results.GetImageResult(image)));
                }

                // Only the first result's metadata is used. MetadataChanged is raised even when
                // Metadata was left unchanged, for example when the result list is empty.
                if (imageResults.FirstOrDefault()?.Metadata != null)
                {
                    Metadata = imageResults.First().Metadata;
                }
                MetadataChanged?.Invoke(this, EventArgs.Empty);

                return imageResults;
            }
        }

        /// <summary>
        /// Passes the stop request to the Velox manager for this dataset.
        /// </summary>
        public void Stop()
        {
            Log.Info("Acquisition STOP");
            VeloxService.VeloxManager.StopDatasetAcquisition(veloxDataset);
        }

        /// <summary>
        /// Uses the given provider, or the service-resolved one when null. Only a tile layer has a
        /// storage location; for any other layer the result is an empty string.
        /// </summary>
        public string GetExtraFilesDirectory(IConfigurationProvider projectConfigurationProvider = null)
        {
            if (projectConfigurationProvider == null)
            {
                projectConfigurationProvider = ConfigurationProvider;
            }

            var extraFilesDirectory = "";
            if (layer is ITileLayer tileLayer)
            {
                extraFilesDirectory = AnalyticsDatasetStorageService.GetDataLocationForTileLayer(tileLayer, projectConfigurationProvider);
            }

            return extraFilesDirectory;
        }

        /// <summary>
        /// Persists the current layer data (Id, acquisition flag, segmentation name) under the
        /// plugin's Guid for this layer, using the same provider fallback as
        /// GetExtraFilesDirectory.
        /// </summary>
        public void Save(IConfigurationProvider projectConfigurationProvider = null)
        {
            if (projectConfigurationProvider == null)
            {
                projectConfigurationProvider = ConfigurationProvider;
            }

            projectConfigurationProvider.StoreLayerData(PluginGuidHolder.Guid, layer, analyticsLayerData);
        }

        /// <summary>
        /// Goes through the property setters, so IsAcquisitionEnabledChanged and
        /// SegmentationSettingsNameChanged both fire. The Id and the Velox dataset itself are not
        /// copied.
        /// </summary>
        public void Copy(IAnalyticsDataset analyticsDataset)
        {

            // Just copy minimal needed info
            IsAcquisitionEnabled = analyticsDataset.IsAcquisitionEnabled;
            SegmentationSettingsName = analyticsDataset.SegmentationSettingsName;
        }

        /// <summary>
        /// Templates and batch acquisition are not offered by this provider; each of these three
        /// members throws NotSupportedException.
        /// </summary>
        public void ApplyTemplate(IAnalyticsTemplate analyticsTemplate)
        {
            throw new NotSupportedException("Templates are not supported by Velox.");
        }

        public void StartBatchAcquisition()
        {
            throw new NotSupportedException("Batch acquisition is not supported by Velox.");
        }

        public void StopBatchAcquisition()
        {
            throw new NotSupportedException("Batch acquisition is not supported by Velox.");
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Reuses the Velox dataset whose Id is stored in existing layer data. When there is no
        /// layer data, or the service has no dataset with that Id, it falls through to creating a
        /// new one.
        /// </summary>
        private void GetVeloxDataset()
        {
            if (analyticsLayerData != null)
            {
                veloxDataset = VeloxService.GetDataset(Id);

                if (veloxDataset != null)
                {
                    return;
                }
            }

            CreateNewFdiDataset();
        }

        /// <summary>
        /// Creates the dataset first, then fresh layer data, then writes the new dataset's Id into
        /// that layer data. The Id setter writes into analyticsLayerData, so it must come after
        /// CreateLayerData or it would write into the old instance.
        /// </summary>
        private void CreateNewFdiDataset()
        {
            veloxDataset = VeloxService.CreateDataset();

            analyticsLayerData = AnalyticsLayerDataService.CreateLayerData(layer);

            Id = veloxDataset.Id;
        }

        /// <summary>
        /// Wraps each streamed Velox result so subscribers get the host's IImageResult type with
        /// this adapter as sender.
        /// </summary>
        private void Results_ImageResultAvailable(object sender, IFdiResult result)
        {
            onImageResultAvailable?.Invoke(this, new VeloxImageResult(result));
        }

        /// <summary>
        /// Occurs when the velox FDI dataset's ChannelList has changed.
        /// </summary>
        private void Results_ChannelListChanged(object sender, EventArgs e)
        {
            // Re-raised with this adapter as sender and empty args, so consumers re-read Channels.
            ChannelListChanged?.Invoke(this, EventArgs.Empty);
        }


        /// <summary>
        /// Re-raised so consumers re-read AcquisitionDescription.
        /// </summary>
        private void AcquisitionReporterOnDescriptionChanged(object sender, EventArgs e)
        {
            AcquisitionDescriptionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Any state other than UnprocessedChanges or Unprocessed counts as finished: Processed,
        /// ProcessingFailed, Empty and Unresolved all raise ProcessingFinished. Result files are
        /// then copied, after subscribers have been notified.
        /// </summary>
        private void AcquisitionReporter_StateChanged(object sender, EventArgs e)
        {
            if (veloxDataset.AcquisitionReporter.AcquisitionState != VeloxAcquisitionState.UnprocessedChanges &&
                veloxDataset.AcquisitionReporter.AcquisitionState != VeloxAcquisitionState.Unprocessed)
            {
                // Processing finished, the state is not Unprocessed anymore
                ProcessingFinished?.Invoke(this, EventArgs.Empty);
                StoreResultsFiles();
            }
        }

        /// <summary>
        /// Does nothing when there are no extra files or the list is null. Otherwise it creates the
        /// workspace folder if needed and copies each existing file into it by file name,
        /// overwriting any earlier copy. So two sources with the same name leave only the later
        /// one. Missing source files are logged and skipped.
        /// </summary>
        private void StoreResultsFiles()
        {
            if (veloxDataset.Results.ExtraFiles?.Count > 0)
            {
                string outputDirectory = Workspace;
                if (!Directory.Exists(outputDirectory))
                {
                    Directory.CreateDirectory(outputDirectory);
                }

                foreach (IResultFile extraFile in veloxDataset.Results.ExtraFiles)
                {
                    if (File.Exists(extraFile.File))
                    {
                        string name = Path.GetFileName(extraFile.File);
                        File.Copy(extraFile.File, Path.Combine(outputDirectory, name), true);
                    }
                    else
                    {
                        Log.Error("Velox dataset has extra file that does not exist. Filename: " + extraFile.File);
                    }
                }
            }
        }
        #endregion

        #region IDisposable Support

        /// <summary>
        /// Runs the managed cleanup and suppresses the finalizer, so Dispose(false) does not run
        /// later for this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Removes the named handlers added in the constructor. This only happens when disposing is
        /// true; the finalizer path leaves subscriptions alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                veloxDataset.Results.ChannelListChanged -= Results_ChannelListChanged;
                veloxDataset.Results.ImageResultAvailable -= Results_ImageResultAvailable;
                analyticsLayerData.MiningTagsAreValidChanged -= OnVeloxDatasetOnCanAcquireChanged;
                veloxDataset.CanAcquireChanged -= OnVeloxDatasetOnCanAcquireChanged;
                veloxDataset.CanAcquireHintChanged -= OnVeloxDatasetOnCanAcquireChanged;
                veloxDataset.AcquisitionReporter.StateChanged -= AcquisitionReporter_StateChanged;
                veloxDataset.AcquisitionReporter.DescriptionChanged -= AcquisitionReporterOnDescriptionChanged;
            }
        }

        /// <summary>
        /// Calls Dispose(false), which takes no action, so event handlers are removed only through
        /// an explicit Dispose.
        /// </summary>
        ~VeloxAnalyticsDataset()
        {
            Dispose(false);
        }

        #endregion

        #endregion
    }
}
