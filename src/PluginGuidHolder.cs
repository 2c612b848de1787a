/*
 * Holds the fixed guids for this plugin and for the plugin named by TemPluginGuid, used for
 * settings, storage and dependencies.
 */
using System;

namespace Maps.Plugin.Velox.Plugin
{
    public static class PluginGuidHolder
    {
        /// <summary>
        /// Guid of the plugin.
        /// </summary>
        public static readonly Guid Guid = new Guid("{C53FE4A3-FA1F-4F67-B26B-D66993754886}");

        public static readonly Guid TemPluginGuid = new Guid("{9228DB87-59FE-48DB-819E-AF92F59751F5}");
    }
}
