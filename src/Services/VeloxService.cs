using System;
using Maps.Licensing.Interfaces;
using Maps.Plugin.Velox.Manager.Interfaces;
using Maps.Plugin.Velox.Plugin.AnalyticsProvider;
using Maps.Plugins.Interfaces.Services.AnalyticsService;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using Maps.Plugins.Services;

namespace Maps.Plugin.Velox.Plugin.Services
{
    /// <summary>
    /// Service for interacting with a Velox analytics service.
    /// </summary>
    public class VeloxService : IVeloxService
    {
        #region Fields

        /// <summary>
        /// Connect sets IsVeloxEnabled to true before connecting and back to false on failure, so
        /// the flag reflects the last attempt.
        /// </summary>
        private readonly IVeloxSettings veloxSettings;

        #region IAnalyticsProviderService implementations

        /// <summary>
        /// Name of the provider application, e.g. "Velox".
        /// </summary>
        public string ProviderApplicationName => "Velox";

        /// <summary>
        /// If true, this provider supports accepting datasets as sources of parameters.
        /// </summary>
        public bool HasDatasetParameters => VeloxManager?.HasDatasetParameters ?? false;

        /// <summary>
        /// If true, this provider supports the <see cref="IAnalyticsDataset.AcquireWithQueuing(AnalyticsContext, DatasetData, string)"/> method.
        /// </summary>
        public bool IsQueuingSupported => VeloxManager?.IsQueuingSupported ?? false;

        /// <summary>
        /// If true, this provider supports the <see cref="IAnalyticsDataset.DatasetIdentifier"/> and <see cref="IAnalyticsDataset.HasDataset"/> properties,
        /// which is needed to copy datasets from/to this provider.
        /// </summary>
        public bool IsDatasetCloningSupported => VeloxManager?.IsDatasetCloningSupported ?? false;

        /// <summary>
        /// If true, Velox is licensed, false otherwise
        /// </summary>
        public bool IsVeloxLicensed => VeloxPluginServices.Get<ILicenseService>().GetLicense(LicenseOptionName.General).IsActivated;

        #endregion IAnalyticsProviderService implementations

        #endregion

        #region Properties

        /// <summary>
        /// If true, there is a connection to a provider.
        /// </summary>
        public bool IsActive => VeloxManager?.HealthCheck != null;

        /// <summary>
        /// Access to the Velox API.
        /// </summary>
        public IVeloxManager VeloxManager { get; }

        #region AnalyticsProvider implementations

        /// <summary>
        /// Returns <see cref="ConnectedStatus"/> based on the <see cref="VeloxManager"/>s current health check status.
        /// If HealthCheck is null <see cref="ConnectedStatus.NoSelection"/> is returned.
        /// </summary>
        public ConnectedStatus ConnectedStatus =>
            VeloxManager?.HealthCheck == null ? ConnectedStatus.NoSelection :
                (VeloxManager?.HealthCheck.Status == HealthStatus.Error ? ConnectedStatus.Error :
                (VeloxManager?.HealthCheck.Status == HealthStatus.Running ? ConnectedStatus.Connected : ConnectedStatus.Disconnected));

        /// <summary>
        /// Returns a hint that depends on <see cref="ConnectedStatus"/>. If health status is Running, returns
        /// hint that specifies that there is a connection, If health status is Error, returns the <see cref="IVeloxManager"/>s health check hint,
        /// and if the status is ConnectedStatus.NoSelection returns hint to open Settings to select analytics provider.
        /// </summary>
        public string ConnectedStatusHint
        {
            // Status mapping: no health check gives NoSelection, Error gives Error, Running gives
            // Connected, and any other status gives Disconnected.
            get
            {
                switch (ConnectedStatus)
                {
                    case ConnectedStatus.Connected:
                        return $"Connected to {ProviderApplicationName} analytics provider";
                    case ConnectedStatus.NoSelection:
                        return "No Analytics provider selected. Open Settings => Analytics and select a provider";
                    case ConnectedStatus.Error:
                        // Can be null when no health check or hint exists.
                        return VeloxManager?.HealthCheck?.Hint;
                    // A null hint is interpolated as an empty string, leaving only the fixed
                    // prefix.
                    default:
                        // status == ConnectedStatus.Disconnected
                        return $"Failed to connect Analytics provider. {VeloxManager?.HealthCheck?.Hint}";
                }
            }
        }

        /// <summary>
        /// Raised when <see cref="IAnalyticsProviderService"/> instance has been changed.
        /// </summary>
        public event EventHandler ProviderChanged;

        /// <summary>
        /// Raised when <see cref="IAnalyticsProviderService"/> is changing its Status
        /// from Disconnected to Connected vice versa.
        /// </summary>
        public event EventHandler ConnectedStatusChanged;

        /// <summary>
        /// Raised when <see cref="IAnalyticsProviderService"/> is changing its hint.
        /// </summary>
        public event EventHandler ConnectedStatusHintChanged;

        #endregion AnalyticsProvider implementations

        #endregion

        #region Constructors

        /// <summary>
        /// Members use null-conditional access on VeloxManager, so a null manager yields defaults.
        /// Connect still fails with a null manager, and that failure is rethrown.
        /// </summary>
        public VeloxService(IVeloxManager veloxManager, IVeloxSettings veloxSettings)
        {
            VeloxManager = veloxManager;
            this.veloxSettings = veloxSettings;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Connects to the Velox API.
        /// </summary>
        public void Connect()
        {
            // A non-null HealthCheck counts as connected. A repeat call returns without raising
            // any events.
            if (VeloxManager?.HealthCheck != null)
            {
                return;
            }
            try
            {
                Log.Info("Connecting to Velox");
                veloxSettings.IsVeloxEnabled = true;
                ConnectToVelox();
                // Events are raised only after the health-check handlers are attached, so
                // subscribers see the new connection's state.
                ProviderChanged?.Invoke(this, EventArgs.Empty);
                ConnectedStatusChanged?.Invoke(this, EventArgs.Empty);
                ConnectedStatusHintChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                // On failure the flag is cleared, handlers are detached and the manager is
                // disconnected. Only ProviderChanged is raised, then the exception is rethrown to
                // the caller.
                Log.Error("Failed to connect to Velox", e);
                veloxSettings.IsVeloxEnabled = false;
                Close();
                ProviderChanged?.Invoke(this, EventArgs.Empty);
                throw;
            }
        }

        /// <summary>
        /// Closes the connection to Velox.
        /// </summary>
        public void Close()
        {
            // Handlers are detached before Disconnect, so a status or hint change raised during
            // the disconnect is not forwarded.
            if (VeloxManager?.HealthCheck != null)
            {
                VeloxManager.HealthCheck.StatusChanged -= HealthCheck_StatusChanged;
                VeloxManager.HealthCheck.HintChanged -= HealthCheck_HintChanged;
            }
            VeloxManager?.Disconnect();
        }

        /// <summary>
        /// Gets the dataset with the specified ID.
        /// </summary>
        /// <param name="datasetId">Dataset ID</param>
        /// <returns></returns>
        public IVeloxDataset GetDataset(Guid datasetId)
        {
            // Null when there is no manager.
            return VeloxManager?.GetDataset(datasetId);
        }

        /// <summary>
        /// Creates a new dataset with a new dataset ID.
        /// </summary>
        /// <returns></returns>
        public IVeloxDataset CreateDataset()
        {
            return VeloxManager?.CreateDataset();
        }

        private void ConnectToVelox()
        {
            // A null HealthCheck after Connect throws here, and Connect's catch turns that into a
            // failed connection.
            VeloxManager.Connect();
            VeloxManager.HealthCheck.StatusChanged += HealthCheck_StatusChanged;
            VeloxManager.HealthCheck.HintChanged += HealthCheck_HintChanged;
        }

        /// <summary>
        /// The old and new status are dropped; subscribers must re-read ConnectedStatus.
        /// </summary>
        private void HealthCheck_StatusChanged(object sender, (HealthStatus oldStatus, HealthStatus newStatus) e)
        {
            ConnectedStatusChanged?.Invoke(this, EventArgs.Empty);
        }

        private void HealthCheck_HintChanged(object sender, EventArgs e)
        {
            ConnectedStatusHintChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }
}
