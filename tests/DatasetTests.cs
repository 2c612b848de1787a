/*
 * Tests how the provider creates a tile layer's analytics dataset, keeps it, sets it up, acquires
 * tiles with it, saves it and exports it, and how errors and acquisition states are reported. Each
 * fact builds its own Session, in most cases licensed and connected, adds a tile layer and asks
 * session.Provider for that layer's dataset. SetUpVelox seeds detectors in the session's Velox
 * setup, and SetUpDataset returns a dataset ready to acquire. Results are read back through the
 * dataset, the layer's analytics data and the host configuration.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Maps.Host;
using Maps.Common.PerseusBase;
using Maps.Plugin.Velox.Manager.Exceptions;
using Maps.Plugin.Velox.Manager.Interfaces;
using Maps.Plugin.Velox.Plugin.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using Maps.Plugins.Services.AnalyticsService;
using Xunit;

namespace Maps.Plugin.Velox.Plugin.Tests
{
    public class DatasetTests
    {
        [Fact]
        public void ALayersDatasetIsMadeOnceAndKeptInItsLayerData()
        {
            var session = Session.Licensed().Connect();
            var layer = session.AddTileLayer();

            // The id is asked for before the dataset exists, and the dataset made next is expected
            // to carry that same id.
            var id = session.Provider.GetDatasetId(layer);
            var dataset = session.Provider.GetDataset(layer, null);

            Assert.Equal(id, dataset.Id);
            // Looking the dataset up by layer guid returns the same instance, not a second
            // dataset.
            Assert.Same(dataset, session.Provider.GetDataset(layer.Guid, null));
            // The id is also recorded in the layer's analytics data, which is what ties the layer
            // to the dataset across saves.
            Assert.Equal(id, session.Provider.GetLayerData(layer).FdiDatasetId);
        }

        [Fact]
        public void ADatasetVeloxNoLongerKnowsIsMadeAgain()
        {
            var first = Session.Licensed().Connect();
            var layer = first.AddTileLayer();
            var dataset = first.Provider.GetDataset(layer, null);
            dataset.Save();

            // A second Session on the same project folder, with every licence, that has never seen
            // the first dataset.
            var second = new Session(first.Host.Configuration.ProjectFolder, Session.AllLicences);
            second.Host.Layers.Add(layer);
            var again = second.Provider.GetDataset(layer, null);

            // The saved id is not reused; a new dataset is made, and its id replaces the old one
            // in the layer data.
            Assert.NotEqual(dataset.Id, again.Id);
            Assert.Equal(again.Id, second.Provider.GetLayerData(layer).FdiDatasetId);
        }

        [Fact]
        public void SetupTakesVeloxsSetupOverUntilReset()
        {
            var session = Session.Licensed().Connect().SetUpVelox(Session.Detector("HAADF"));
            var dataset = session.Provider.GetDataset(session.AddTileLayer(), null);
            // With a detector present, setup can be taken over, but acquisition stays blocked
            // until it is.
            Assert.True(dataset.CanSetup);
            Assert.False(dataset.CanAcquire);
            Assert.Equal("Select a detector in Velox and take its setup over.", dataset.CanAcquireHint);
            // While the job director is Busy, CanAcquire reports true even without setup; it is
            // set back to INACTIVE before the real checks.
            session.Host.JobDirector.State = JobState.Busy;
            Assert.True(dataset.CanAcquire);
            session.Host.JobDirector.State = JobState.INACTIVE;

            var result = dataset.Setup();

            // Expected values of the setup taken over from the seeded detector; DwellTime is
            // compared by its raw value only.
            Assert.Equal(1024, result.ResolutionWidth);
            Assert.Equal(1024, result.ResolutionHeight);
            Assert.Equal(2, result.DwellTime.RawValue);
            Assert.True(result.IsProviderSetupProperly);
            Assert.True(dataset.CanAcquire);
            // Once set up, the hint is empty rather than null.
            Assert.Empty(dataset.CanAcquireHint);

            // Reset undoes the setup, so acquisition is blocked again.
            dataset.Reset();
            Assert.False(dataset.CanAcquire);
        }

        [Fact]
        public void SetupReportsWhatVeloxLacksAndNothingWithoutVelox()
        {
            var session = Session.Licensed().Connect();
            var dataset = session.Provider.GetDataset(session.AddTileLayer(), null);

            // With no detector seeded, Setup still returns a result, marked as not set up
            // properly: width null and raw dwell time -1.
            var result = dataset.Setup();
            Assert.False(result.IsProviderSetupProperly);
            Assert.Null(result.ResolutionWidth);
            Assert.Equal(-1, result.DwellTime.RawValue);

            session.Provider.DisableProvider(Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.AnalyticsProviderType.Velox);
            Assert.False(dataset.CanSetup);
            Assert.Equal("Connect Velox to take its setup over.", dataset.SetupHint);
            // Once the provider is disabled, Setup returns null instead of a result.
            Assert.Null(dataset.Setup());
        }

        [Fact]
        public void AcquiringATileGivesAnImagePerDetectorAndStoresTheExtraFilesWhenProcessed()
        {
            // Two detectors: one without a group and one in group "EDS", so the results can be
            // checked per detector and per group.
            var session = Session.Licensed().Connect().SetUpVelox(Session.Detector("HAADF"), Session.Detector("Fe", "Fe", "EDS"));
            var dataset = session.SetUpDataset(session.AddTileLayer());
            var processed = 0;
            dataset.ProcessingFinished += (sender, e) => processed++;

            var results = dataset.Acquire(new AcquisitionParameters { X = 1, Y = 2 });

            // One result per detector, in the order the detectors were seeded.
            Assert.Equal(new[] { "HAADF", "Fe" }, results.Select(result => result.Metadata["Detector"]));
            Assert.All(results, result => Assert.True(File.Exists(result.Path)));
            // Each detector gets its own channel id.
            Assert.Equal(2, results.Select(result => result.ChannelId).Distinct().Count());
            Assert.Equal(2, results[1].AcquisitionParameters.Y);
            Assert.Equal(results[0].Metadata, dataset.Metadata);
            // Only the detector with a group name adds a channel group; the one without a group
            // adds none.
            Assert.Equal("EDS", Assert.Single(dataset.ChannelGroups).DisplayName);
            Assert.Equal(AcquisitionState.Processed, dataset.AcquisitionState);
            // Trace: one Acquire call of one tile gives the count 1 in the description.
            Assert.Equal("1 tiles processed", dataset.AcquisitionDescription);
            Assert.Equal(TimeSpan.FromSeconds(2), dataset.EstimatedTime);
            // ProcessingFinished fires once per acquired tile, not once per detector image.
            Assert.Equal(1, processed);
            // The first result carries one extra file, which is expected to be copied into the
            // dataset's extra-files directory under the same file name.
            var extraFile = Path.GetFileName(Assert.Single(results[0].ResultFiles).File);
            Assert.True(File.Exists(Path.Combine(dataset.GetExtraFilesDirectory(), extraFile)));
        }

        [Fact]
        public void AcquisitionErrorsSayWhatToDo()
        {
            var session = Session.Licensed().Connect();
            var dataset = session.Provider.GetDataset(session.AddTileLayer(), null);
            var log = new StringWriter();
            var standardError = Console.Error;
            // Console.Error is sent to a StringWriter so the retry messages can be counted; the
            // finally block puts it back even when an assertion throws.
            Console.SetError(log);
            try
            {
                var failed = Assert.Throws<Exception>(() => dataset.Acquire(new AcquisitionParameters { X = 3, Y = 4 }));
                // With no detector, all 5 attempts fail; the message names the tile (3, 4) and
                // says what the user should do.
                Assert.Equal("Failed to successfully complete acquisition on tile (3, 4) after 5 attempts.\n\nSelect a detector in Velox and press \"From Velox\".", failed.Message);
                Assert.IsType<VeloxAcquisitionException>(failed.InnerException);
                // One log line is expected per attempt, so five matches.
                Assert.Equal(5, Regex.Matches(log.ToString(), "Attempt \\d out of 5").Count);
            }
            finally
            {
                Console.SetError(standardError);
            }

            session.Velox.Setup.Detectors.Add(Session.Detector("HAADF"));
            dataset.Setup();
            // After a valid setup, Stop makes the next Acquire yield no images; Z is not set and
            // appears as 0 in the message.
            dataset.Stop();
            var stopped = Assert.Throws<InvalidOperationException>(() => dataset.Acquire(new AcquisitionParameters { X = 1, Y = 1 }));
            Assert.Equal("No images from Acquisition for X, Y, Z (1, 1, 0). Please check if any images are acquired by \"Velox\".", stopped.Message);
        }

        [Fact]
        public void VeloxAcquisitionStatesTranslateToMaps()
        {
            var session = Session.Licensed().Connect();
            var dataset = session.Provider.GetDataset(session.AddTileLayer(), null);
            var reporter = session.VeloxService.GetDataset(dataset.Id).AcquisitionReporter;

            // Goes through every value of the enum, so any new state must have a Maps state of the
            // same name.
            foreach (VeloxAcquisitionState state in Enum.GetValues(typeof(VeloxAcquisitionState)))
            {
                reporter.AcquisitionState = state;
                // States are compared by name, because the two enums are different types.
                Assert.Equal(state.ToString(), dataset.AcquisitionState.ToString());
            }
        }

        [Fact]
        public void DatasetIsSavedCopiedAndExportedToAnotherProject()
        {
            var session = Session.Licensed().Connect();
            var source = session.AddTileLayer();
            var dataset = session.Provider.GetDataset(source, null);
            // Settings changed before Save, to check they are persisted, copied and exported.
            dataset.IsAcquisitionEnabled = true;
            dataset.SegmentationSettingsName = "Grains";

            dataset.Save();
            // Save writes the dataset id and acquisition flag into the host configuration under
            // the plugin guid and the layer.
            var stored = session.Host.Configuration.GetLayerData<AnalyticsLayerData>(PluginGuidHolder.Guid, source);
            Assert.Equal(dataset.Id, stored.FdiDatasetId);
            Assert.True(stored.IsAcquisitionEnabled);
            var pluginFolder = session.Host.Configuration.GetPluginProjectFolder(PluginGuidHolder.Guid);
            // Trace: a layer guid starting "3f2504e0-…" gives the folder pluginFolder\3f2504e0,
            // made from the first 8 characters of the guid text.
            Assert.Equal(Path.Combine(pluginFolder, source.Guid.ToString().Substring(0, 8)), dataset.GetExtraFilesDirectory());

            var copy = session.Provider.GetDataset(session.AddTileLayer(), null);
            // Copy takes the settings over from another dataset; both settings set above are
            // expected on the copy.
            copy.Copy(dataset);
            Assert.True(copy.IsAcquisitionEnabled);
            Assert.Equal("Grains", copy.SegmentationSettingsName);

            var target = new TileLayer();
            var otherProject = new ConfigurationProvider(Session.NewProjectFolder());
            // Export runs through the layer data service, not through the dataset.
            VeloxPluginServices.Get<IAnalyticsLayerDataService>().OnExportLayer(source, target, otherProject);
            var exported = otherProject.GetLayerData<AnalyticsLayerData>(PluginGuidHolder.Guid, target);
            // The exported layer gets a dataset id of its own, but keeps the source's settings.
            Assert.NotEqual(dataset.Id, exported.FdiDatasetId);
            Assert.True(exported.IsAcquisitionEnabled);
            Assert.Equal("Grains", exported.SegmentationSettingsName);
        }

        [Fact]
        public void RemovingOrResettingATileLayerResetsItsDataset()
        {
            var session = Session.Licensed().Connect().SetUpVelox(Session.Detector("HAADF"));
            var layer = session.AddTileLayer();
            var dataset = session.SetUpDataset(layer);

            // A layer reset is expected to reset the dataset, so acquisition is blocked again.
            session.Host.Layers.Reset(layer);
            Assert.False(dataset.CanAcquire);

            // Setup is run again so the check after Remove shows that removing the layer, on its
            // own, resets the dataset.
            dataset.Setup();
            session.Host.Layers.Remove(layer);
            Assert.False(dataset.CanAcquire);
        }
    }
}
