/*
 * Wraps a manager-level image result as the host's IImageResult. Extra files are copied into
 * ResultFiles once, when the wrapper is built, while Path, ChannelId, AcquisitionParameters and
 * Metadata read the wrapped result on every access.
 */
using System.Collections.Generic;
using Maps.Plugin.Velox.Manager.Interfaces;
using Maps.Plugin.Velox.Plugin.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using AcquisitionParameters = Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset.AcquisitionParameters;
using IImageResult = Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset.IImageResult;
using IResultFile = Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset.IResultFile;

namespace Maps.Plugin.Velox.Plugin.AnalyticsProvider
{
    public class VeloxImageResult : IImageResult
    {
        private readonly Manager.Interfaces.IImageResult imageResult;

        public List<IResultFile> ResultFiles { get; } = new List<IResultFile>();

        public VeloxImageResult(Manager.Interfaces.IImageResult imageResult)
        {
            this.imageResult = imageResult;
            // ExtraFiles is read only here, so files added to the wrapped result later never
            // appear in ResultFiles.
            foreach (var imageResultExtraFile in imageResult.ExtraFiles)
            {
                ResultFiles.Add(new AnalyticsResultFile
                {
                    File = imageResultExtraFile.File,
                    Name = imageResultExtraFile.Name,
                });
            }
        }

        public string Path => this.imageResult.ImagePath;
        public System.Guid ChannelId => this.imageResult.ChannelId;

        /// <summary>
        /// A new object carrying only X, Y and Z is built on each access; changing it does not
        /// affect the wrapped result.
        /// </summary>
        public AcquisitionParameters AcquisitionParameters => new AcquisitionParameters {
            X = this.imageResult.AcquisitionParameters.X,
            Y = this.imageResult.AcquisitionParameters.Y,
            Z = this.imageResult.AcquisitionParameters.Z,
        };
        public Dictionary<string, string> Metadata
        {
            get
            {
                // A fresh dictionary is built on each access; each value becomes its ToString
                // text, a null value stays null, and Add throws if a key repeats.
                var metadata = new Dictionary<string, string>();
                foreach (var keyValuePair in this.imageResult.Metadata)
                {
                    metadata.Add(keyValuePair.Key, keyValuePair.Value?.ToString());
                }

                return metadata;
            }
        }
    }
}
