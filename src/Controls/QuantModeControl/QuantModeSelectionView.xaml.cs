/*
 * Code-behind for the quantification mode selection view; the constructor only loads the XAML
 * layout.
 */
using System.Windows.Controls;

namespace Maps.Plugin.Velox.Plugin.Controls.QuantModeControl
{
    /// <summary>
    /// Interaction logic for QuantModeSelectionView.xaml
    /// </summary>
    public partial class QuantModeSelectionView : UserControl
    {
        public QuantModeSelectionView()
        {
            InitializeComponent();
        }
    }
}
