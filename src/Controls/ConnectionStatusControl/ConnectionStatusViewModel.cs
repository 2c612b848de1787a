/*
 * Exposes the manager's health-check status to the connection-status view and keeps it current.
 * The constructor subscribes to the health check's StatusChanged event. Each change raises a
 * notification for Status, which then reads the live value rather than the event's arguments.
 * Disposing removes the same handler.
 */
using Maps.Plugin.Velox.Manager.Interfaces;
using Maps.Plugins.ViewModels;

namespace Maps.Plugin.Velox.Plugin.Controls.ConnectionStatusControl
{
    /// <summary>
    /// DataContext for <see cref="ConnectionStatusView"/>.
    /// </summary>
    public class ConnectionStatusViewModel
        : ViewModelBase
    {
        readonly IVeloxManager manager;

        /// <summary>
        /// A null manager or a null health check yields Unknown instead of throwing.
        /// </summary>
        public HealthStatus Status => manager?.HealthCheck?.Status ?? HealthStatus.Unknown;

        public ConnectionStatusViewModel(IVeloxManager manager)
        {
            this.manager = manager;

            if (this.manager?.HealthCheck != null)
            {
                this.manager.HealthCheck.StatusChanged += HealthCheck_StatusChanged;
            }
        }

        private void HealthCheck_StatusChanged(object sender, (HealthStatus previousStatus, HealthStatus currentStatus) e)
        {
            OnPropertyChanged(nameof(Status));
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                if (manager?.HealthCheck != null)
                {
                    manager.HealthCheck.StatusChanged -= HealthCheck_StatusChanged;
                }
            }
            // Base disposal runs after the handler is removed, and it also runs when disposing is
            // false.
            base.OnDispose(disposing);
        }
    }
}
