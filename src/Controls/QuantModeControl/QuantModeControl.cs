/*
 * Offers a visualization edit control titled "Quantification Mode Selection" at UI position 0 for
 * any non-null visible layer, backed by a QuantModeSelectionView with a new
 * QuantModeSelectionViewModel.
 */
using System;
using System.Windows.Controls;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Controls;

namespace Maps.Plugin.Velox.Plugin.Controls.QuantModeControl
{
    public class QuantModeControl : IVisibleLayerVisualizationEditControl
    {
        public Guid PluginGuid => PluginGuidHolder.Guid;

        public string Header => "Quantification Mode Selection";

        public int RequestedPositionInUi => 0;

        public bool CanServe(IVisibleLayer item)
        {
            if (item != null)
                return true;
            return false;
        }

        /// <summary>
        /// The view is built once per control instance, so the same view and view model serve every
        /// layer this control is shown for.
        /// </summary>
        public Control Control { get; } = new QuantModeSelectionView()
        {
            DataContext = new QuantModeSelectionViewModel() 
        };
    }
}
