/*
 * Pairs a WPF control with a plugin Guid so the pair can be handed out as an IStatusBarControl.
 */
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Controls;
using System;
using System.Windows.Controls;

namespace Maps.Plugin.Velox.Plugin.Controls.ConnectionStatusControl
{
    public class StatusBarControl : IStatusBarControl
    {
        public Control Control { get; set; }

        public Guid PluginGuid { get; set; }

        /// <summary>
        /// Both values are stored as given and are not checked.
        /// </summary>
        public StatusBarControl(Control control, Guid pluginGuid)
        {
            Control = control;
            PluginGuid = pluginGuid;
        }
    }
}
