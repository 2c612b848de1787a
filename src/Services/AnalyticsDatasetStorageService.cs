/*
 * Works out where a tile layer's analytics dataset lives: a subfolder of this plugin's project
 * folder.
 */
using System;
using System.IO;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugin.Velox.Plugin.Services
{
    public class AnalyticsDatasetStorageService : IAnalyticsDatasetStorageService
    {
        public string GetDataLocationForTileLayer(ITileLayer tileLayer, IConfigurationProvider projectConfigurationProvider)
        {
            string pluginProjectFolder = projectConfigurationProvider.GetPluginProjectFolder(PluginGuidHolder.Guid);
            // Default Guid formatting puts eight hex digits before the first hyphen, so
            // 12345678-aaaa-... yields the folder "12345678".
            var guidSubfolder = tileLayer.Guid.ToString().Substring(0, 8);
            return Path.Combine(pluginProjectFolder, guidSubfolder);
        }
    }
}
