using System;
using System.IO;
using Maps.Host;
using Maps.Licensing.Interfaces;
using Maps.Plugin.Velox.Manager;
using Maps.Plugin.Velox.Plugin;
using Maps.Plugin.Velox.Plugin.AnalyticsProvider;
using Maps.Plugin.Velox.Plugin.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Maps.Plugin.Velox.Plugin.Tests
{
    /// <summary>Maps with the Velox plug-in started on a project folder, as Maps starts it.</summary>
    internal sealed class Session
    {
        /// <summary>
        /// All three options. Tests that need a licence to be missing pass a subset to the
        /// constructor.
        /// </summary>
        public static readonly LicenseOptionName[] AllLicences = { LicenseOptionName.General, LicenseOptionName.Analytics2, LicenseOptionName.AnalyticsTileAcquisition };

        /// <summary>
        /// Each session gets a new folder under the temp path, so settings stored by one test are
        /// not seen by another.
        /// </summary>
        public Session(params LicenseOptionName[] licences) : this(NewProjectFolder(), licences) { }

        /// <summary>
        /// Passing an existing folder starts Maps again on what an earlier session stored there.
        /// </summary>
        public Session(string projectFolder, params LicenseOptionName[] licences)
        {
            Host = new MapsHost(projectFolder);
            foreach (var licence in licences)
            {
                Host.Licenses.Activate(licence);
            }
            // Mono has no WPF: AddControls, which names the views, fails after all services are registered,
            // the first time with FileNotFoundException, later in the process with TypeLoadException
            var exception = Record.Exception(() => Plugin.Initialize(Host));
            // Any other outcome fails the session, including success or a different exception.
            // This flags a change that moves or removes the expected WPF failure.
            Assert.True(exception is FileNotFoundException || exception is TypeLoadException, exception?.ToString());
            // The message must name a Presentation assembly, which tells the expected WPF load
            // failure apart from a missing plug-in assembly.
            Assert.Contains("'Presentation", exception.Message);
        }

        public static Session Licensed() => new Session(AllLicences);

        public static string NewProjectFolder() => Path.Combine(Path.GetTempPath(), "VeloxTests", Guid.NewGuid().ToString());

        public MapsHost Host { get; }

        public VeloxPlugin Plugin { get; } = new VeloxPlugin();

        public IVeloxService VeloxService => VeloxPluginServices.Get<IVeloxService>();

        /// <summary>
        /// The cast holds only while the service's manager is a VeloxManager. Tests need it to
        /// reach Setup and CloseVelox.
        /// </summary>
        public VeloxManager Velox => (VeloxManager)VeloxService.VeloxManager;

        public IAnalyticsProvider Provider => VeloxPluginServices.Get<IVeloxAnalyticsProvider>();

        /// <summary>Velox chosen in Maps' analytics settings: Maps enables it and makes it current.</summary>
        public Session Connect()
        {
            Host.Analytics.SetAnalyticsProvider(AnalyticsProviderType.Velox);
            return this;
        }

        /// <summary>Velox set up with the detectors, a 1024 x 1024 image and a frame time of 2 s.</summary>
        public Session SetUpVelox(params VeloxDetector[] detectors)
        {
            Velox.Setup.Detectors.AddRange(detectors);
            Velox.Setup.ResolutionWidth = Velox.Setup.ResolutionHeight = 1024;
            Velox.Setup.FrameTime = TimeSpan.FromSeconds(2);
            return this;
        }

        public static VeloxDetector Detector(string name, string element = null, string group = null)
        {
            return new VeloxDetector { Name = name, Element = element, ChannelGroup = group };
        }

        /// <summary>A tile layer added to the project and selected.</summary>
        public TileLayer AddTileLayer()
        {
            var layer = new TileLayer();
            Host.Layers.Add(layer);
            Host.Selection.CurrentLayer = layer;
            return layer;
        }

        /// <summary>The layer's dataset with analytics acquisition on, set up from Velox.</summary>
        public IAnalyticsDataset SetUpDataset(ILayer layer)
        {
            // Goes through the host's current provider, which stays null until Connect has been
            // called.
            var dataset = Host.Analytics.Current.GetDataset(layer, null);
            dataset.IsAcquisitionEnabled = true;
            dataset.Setup();
            return dataset;
        }
    }
}
