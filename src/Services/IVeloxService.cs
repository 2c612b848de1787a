/*
 * Velox-specific extension of the analytics provider service, adding licensing and activity flags,
 * connect and close, dataset creation and lookup by id, and access to the underlying manager.
 */
using System;
using Maps.Plugin.Velox.Manager.Interfaces;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;

namespace Maps.Plugin.Velox.Plugin.Services
{
    public interface IVeloxService : IAnalyticsProviderService
    {
        bool IsVeloxLicensed { get; }
        bool IsActive { get; }
        void Connect();
        void Close();
        IVeloxDataset CreateDataset();
        IVeloxDataset GetDataset(Guid datasetId);

        /// <summary>
        /// Access to the underlying VeloxManager
        /// </summary>
        IVeloxManager VeloxManager { get; }
    }
}
