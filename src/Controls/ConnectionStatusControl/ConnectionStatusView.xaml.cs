/*
 * Code-behind for a WPF user control whose constructor loads its XAML-defined content through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Maps.Plugin.Velox.Plugin.Controls.ConnectionStatusControl
{
    public partial class ConnectionStatusView : UserControl
    {
        public ConnectionStatusView()
        {
            InitializeComponent();
        }
    }
}
