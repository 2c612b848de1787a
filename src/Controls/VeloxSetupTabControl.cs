using System;
using Maps.Plugin.Velox.Plugin.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Controls;
using Maps.Plugins.Interfaces.Services.AnalyticsService;

namespace Maps.Plugin.Velox.Plugin.Controls
{
    /// <summary>
    /// Analytics control UI.
    /// </summary>
    public class VeloxSetupTabControl : ITileLayerMainEditControl
    {

        #region Fields

        /// <summary>
        /// This is passed to the view model when the view is first built. It is not null-checked
        /// here.
        /// </summary>
        private readonly IVeloxSettings settings;

        /// <summary>
        /// This stays null until Control is first read, then holds the single view instance.
        /// </summary>
        private System.Windows.Controls.Control control;

        #endregion

        #region Properties

        /// <summary>
        /// Container service to resolve other plugin instances.
        /// </summary>
        private IAnalyticsService AnalyticsService => VeloxPluginServices.Get<IAnalyticsService>();

        #region ILayerEditHeader

        /// <summary>
        /// Icon associated with the plugin.
        /// </summary>
        public string HeaderImageResourceString { get; } = "experiment.spectrum.32x.img";

        /// <summary>
        /// Title associated with the plugin.
        /// </summary>
        public string Header { get; } = "Analytics";

        #endregion

        #region IControl

        /// <summary>
        /// Gets the plugin guid.
        /// </summary>
        public Guid PluginGuid => PluginGuidHolder.Guid;

        /// <summary>
        /// Analytics control.
        /// </summary>
        public System.Windows.Controls.Control Control
        {
            get
            {
                // The view and its view model are built once. Later reads return the same
                // instance, so view-model state persists between reads.
                if (control == null)
                {
                    control = new VeloxSetupTabView { DataContext = new VeloxSetupTabViewModel(settings) };
                }

                return control;
            }
        }

        #endregion

        #region IControlPosition

        /// <summary>
        /// The position of the control in position edit control in which plugin is placed. Service 0, Applications 20, Data 30,
        /// Data Buffer 40, Layer 50, Toolbar 60, Analysis 70, Experiment 80, Analytics 90.
        /// </summary>
        public int RequestedPositionInUi { get; } = 90;
        
        #endregion
    
        #endregion
       
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="VeloxSetupTabControl" /> class.
        /// </summary>
        /// <param name="setting">The setting.</param>
        public VeloxSetupTabControl(IVeloxSettings setting)
        {
            settings = setting;
        }

        #endregion
         
        /// <summary>
        /// Determines whether [can serve] [the specified item].
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>
        ///   <c>true</c> if [can serve] [the specified item]; otherwise, <c>false</c>.
        /// </returns>
        public bool CanServe(ITileLayer item)
        {
            // Short-circuit order means the layer check runs only when the service is available.
            // The tab is offered only when the current provider is a Velox provider. The service
            // is looked up again on each access.
            return AnalyticsService.IsAvailable && AnalyticsService.AnalyticsAvailableForLayer(item) && AnalyticsService.Current is AnalyticsProvider.IVeloxAnalyticsProvider;
        }
    }
}
