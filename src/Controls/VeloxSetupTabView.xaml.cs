using System.Windows.Controls;

namespace Maps.Plugin.Velox.Plugin.Controls
{
    /// <summary>
    /// Interaction logic for VeloxSetupTabView.xaml
    /// </summary>
    public partial class VeloxSetupTabView : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the XAML; named elements are null until it runs.
        /// </summary>
        public VeloxSetupTabView()
        {
            InitializeComponent();
        }
    }
}
