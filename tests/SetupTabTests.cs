/*
 * Exercises the Velox setup tab view model against a live Session. It covers the hint and usage
 * state as they follow licences and whether Velox is open, and switching analytics acquisition on
 * for tile layers. It also covers resolution conflicts between layers, settled through the host's
 * dialog answer, and taking scan parameters from Velox or, failing that, from Velox.ini. Each test
 * builds its own Session, so no state carries over between facts.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Maps.Common.PerseusBase;
using Maps.Licensing.Interfaces;
using Maps.Plugin.Velox.Plugin.Controls;
using Maps.Plugin.Velox.Plugin.Services;
using Maps.Plugins.ViewModels;
using Moq;
using Rendario.Applications.Perseus.Base.Types;
using Xunit;
using static Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.Plugin.Velox.Plugin.Tests
{
    public class SetupTabTests
    {
        /// <summary>
        /// xUnit creates a new instance for each fact, so every test gets a fresh config folder;
        /// the variable is process-wide, which is why the assembly turns test parallelization off.
        /// </summary>
        public SetupTabTests()
        {
            // Velox.ini lies in the application data folder, under Mono $XDG_CONFIG_HOME: an empty one for each test
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Session.NewProjectFolder()).FullName);
        }

        /// <summary>
        /// Under Mono the application data folder follows XDG_CONFIG_HOME as set in the
        /// constructor, so this path points into the test's own empty folder.
        /// </summary>
        private static string VeloxIni => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Brimerel Scientific Velox\Velox.ini");

        [Fact]
        public void SetupTabUsesVeloxOnceConnectedAndLicensed()
        {
            // With all three licences and Velox made current, the tab uses Velox and the hint
            // invites setup.
            var session = Session.Licensed().Connect();

            var tab = new VeloxSetupTabViewModel(new VeloxSettings());
            Assert.True(tab.IsVeloxUsed);
            Assert.NotNull(tab.VeloxParametersViewModel);
            Assert.Equal("Setup Analytics acquisition for this tileset", tab.Hint);
        }

        [Fact]
        public void HintTellsWhatStandsInTheWay()
        {
            // With only Analytics2 active, the hint is expected to report a missing analytics
            // licence and allow viewing only.
            var session = new Session(LicenseOptionName.Analytics2).Connect();
            var tab = new VeloxSetupTabViewModel(new VeloxSettings());
            Assert.Equal("Analytics license not found. Only viewing of previously acquired data is possible.", tab.Hint);

            // Closing Velox after construction must change the hint and usage at once, so the tab
            // follows the manager's state rather than a snapshot.
            session.Velox.CloseVelox();
            Assert.Equal("Velox was closed.", tab.Hint);
            Assert.False(tab.IsVeloxUsed);
        }

        [Fact]
        public void SwitchingAnalyticsAcquisitionOnSetsTheTileLayerUpFromVelox()
        {
            var session = Session.Licensed().Connect().SetUpVelox(Session.Detector("HAADF"));
            // 2048 overrides the 1024 from SetUpVelox, so the later width check proves the tile
            // size comes from the Velox setup.
            session.Velox.Setup.ResolutionWidth = session.Velox.Setup.ResolutionHeight = 2048;
            var tab = new VeloxSetupTabViewModel(new VeloxSettings { DefaultAdditiveOpacity = 0.3 });
            var layer = session.AddTileLayer();
            Assert.True(tab.IsEnabled);
            // An idle job director leaves the tab enabled; a current job containing the selected
            // layer's Guid disables it, and clearing the job re-enables it for the toggle below.
            session.Host.JobDirector.State = JobState.Idle;
            Assert.True(tab.IsEnabled);
            session.Host.JobDirector.CurrentJob = Mock.Of<IAcquisitionJob>(job => job.Contains(layer.Guid));
            Assert.False(tab.IsEnabled);
            session.Host.JobDirector.CurrentJob = null;

            // The first toggle turns acquisition on: the layer takes 0.3 opacity from the
            // settings, histogram equalization and the 2048 width from Velox, and the indexer
            // reports no parameter error.
            tab.ToggleIsAcquisitionAllowedCommand.Execute(null);

            Assert.True(tab.IsEdsAcquisitionChecked);
            Assert.True(tab.IsSetup);
            Assert.Equal(0.3, layer.AdditiveOpacity);
            Assert.True(layer.AutoHistogramEqualization);
            Assert.Equal(2048, layer.TilePixelWidth);
            Assert.Null(tab[nameof(tab.VeloxParametersViewModel)]);

            // Toggling again turns acquisition off and clears the opacity back to null.
            tab.ToggleIsAcquisitionAllowedCommand.Execute(null);
            Assert.False(tab.IsEdsAcquisitionChecked);
            Assert.Null(layer.AdditiveOpacity);
        }

        [Fact]
        public void EnablingATileSetOfAnotherSizeAsksToTakeTheOthersResolution()
        {
            var session = Session.Licensed().Connect().SetUpVelox(Session.Detector("HAADF"));
            var tab = new VeloxSetupTabViewModel(new VeloxSettings());
            session.AddTileLayer();
            tab.ToggleIsAcquisitionAllowedCommand.Execute(null);
            var other = session.AddTileLayer();
            // The first layer took 1024 from SetUpVelox; the second layer at 512 now conflicts
            // with it.
            other.TilePixelWidth = other.TilePixelHeight = 512;

            // Button2 declines the offered resize, so the checkbox snaps back and the layer keeps
            // 512.
            session.Host.Dialogs.Answer = Result.Button2;
            tab.IsEdsAcquisitionChecked = true;
            Assert.False(tab.IsEdsAcquisitionChecked);
            Assert.Equal(512, other.TilePixelWidth);
            Assert.Contains("update its resolution to 1024x1024", session.Host.Dialogs.Messages.Last());

            // Button1 accepts, so the layer is resized to 1024 and stays checked.
            session.Host.Dialogs.Answer = Result.Button1;
            tab.IsEdsAcquisitionChecked = true;
            Assert.True(tab.IsEdsAcquisitionChecked);
            Assert.Equal(1024, other.TilePixelWidth);
        }

        [Fact]
        public async Task FromVeloxTakesResolutionAndTileTimeOver()
        {
            var session = Session.Licensed().Connect().SetUpVelox(Session.Detector("HAADF"));
            // Acquisition is switched on through the provider's dataset, not the tab, so the
            // parameters view model has a dataset to fill.
            session.Provider.GetDataset(session.AddTileLayer(), null).IsAcquisitionEnabled = true;
            var parameters = new VeloxSetupTabViewModel(new VeloxSettings()).VeloxParametersViewModel;

            // The cast lets the test await the asynchronous command, so the assertions see its
            // finished result.
            await ((MapsAsyncCommand)parameters.FromVeloxCommand).ExecuteAsync(null);

            Assert.Equal(new ScanResolutionDisplay(new ScanResolution(1024, 1024)), parameters.Resolution);
            // A raw value of 2 matches the 2 s frame time from SetUpVelox.
            Assert.Equal(2, parameters.TileTime.RawValue);
            Assert.False(parameters.HasDetectorError || parameters.HasDwellTimeError);
            // A resolution taken from Velox is locked against editing and counts only as a
            // non-blocking error.
            Assert.False(parameters.IsResolutionEnabled);
            Assert.True(parameters.ResolutionError.IsNotBlocking);
        }

        [Fact]
        public void FromVeloxReportsDetectorDwellAndResolutionErrors()
        {
            // Without SetUpVelox there are no detectors, no resolution and no frame time, so Setup
            // is expected to flag detector and dwell errors and leave the resolution editable.
            var session = Session.Licensed().Connect();
            var tab = new VeloxSetupTabViewModel(new VeloxSettings());
            session.Provider.GetDataset(session.AddTileLayer(), null).IsAcquisitionEnabled = true;
            var parameters = tab.VeloxParametersViewModel;

            parameters.Setup();

            Assert.True(parameters.HasDetectorError);
            Assert.True(parameters.HasDwellTimeError);
            Assert.Null(parameters.TileTime);
            Assert.Null(parameters.Resolution);
            Assert.True(parameters.IsResolutionEnabled);

            parameters.Resolution = new ScanResolutionDisplay(new ScanResolution(300, 300));
            Assert.False(parameters.ResolutionError.IsNotBlocking);
            // Replace normalises line endings so the literal compares equally on any platform.
            Assert.Equal("Velox does not appear to be set up correctly.\r\nFor correct setup please do the following:" +
                "\r\n  - Select a detector\r\n  - Choose a square image size\r\n  - Enable AutoStop", parameters.ErrorMessage.Replace(Environment.NewLine, "\r\n"));

            // Once acquisition is checked, the same error text surfaces through the tab's indexer
            // for the parameters property.
            tab.IsEdsAcquisitionChecked = true;
            Assert.Equal(parameters.ErrorMessage, tab[nameof(tab.VeloxParametersViewModel)]);
        }

        [Fact]
        public void WithoutAResolutionFromVeloxItIsReadFromVeloxIni()
        {
            var session = Session.Licensed().Connect().SetUpVelox(Session.Detector("HAADF"));
            // Clearing the Velox resolution forces the fallback to Velox.ini.
            session.Velox.Setup.ResolutionWidth = session.Velox.Setup.ResolutionHeight = null;
            session.Provider.GetDataset(session.AddTileLayer(), null).IsAcquisitionEnabled = true;
            var parameters = new VeloxSetupTabViewModel(new VeloxSettings()).VeloxParametersViewModel;
            Directory.CreateDirectory(Path.GetDirectoryName(VeloxIni));
            // A Qt-style @Size value under StemConfigWrapper is read as 2048 x 2048, and the
            // resolution stays editable.
            File.WriteAllText(VeloxIni, "[StemConfigWrapper]\n0\\Resolution=@Size(2048 2048)\n");

            parameters.Setup();
            Assert.Equal(new ScanResolutionDisplay(new ScanResolution(2048, 2048)), parameters.Resolution);
            Assert.True(parameters.IsResolutionEnabled);

            // A value without the @Size form is expected to end in an error message through the
            // host's dialogs.
            File.WriteAllText(VeloxIni, "[StemConfigWrapper]\n0\\Resolution=2048\n");
            parameters.Setup();
            Assert.Equal(": Analytics.FromVelox.ErrorDialogMessage", session.Host.Dialogs.Messages.Last());
        }
    }
}
