/*
 * Code-behind for a WPF user control whose constructor only loads its XAML-defined content through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Maps.Plugin.Velox.Plugin.Controls
{
    /// <summary>
    /// Interaction logic for VeloxParametersView.xaml
    /// </summary>
    public partial class VeloxParametersView : UserControl
    {
        public VeloxParametersView()
        {
            InitializeComponent();
        }
    }
}
