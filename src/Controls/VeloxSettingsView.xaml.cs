using System.Windows.Controls;

namespace Maps.Plugin.Velox.Plugin.Controls
{
    /// <summary>
    /// Interaction logic for VeloxSettingsView.xaml
    /// </summary>
    public partial class VeloxSettingsView : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the XAML; named elements are null until it runs.
        /// </summary>
        public VeloxSettingsView()
        {
            InitializeComponent();
        }
    }
}
