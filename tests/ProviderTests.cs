/*
 * Tests the analytics provider: enabling, disabling, connection and health status, templates, and
 * copying TIFF tags between images. Each fact makes a licensed Session. Enabling and disabling go
 * through session.Provider, and the result also shows in the VeloxSettings that StoredSettings
 * reads from the host configuration. Connection changes are followed both through the provider's
 * status and hint and through a ConnectionStatusViewModel built over session.Velox.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BitMiracle.LibTiff.Classic;
using Maps.Plugin.Velox.Manager.Interfaces;
using Maps.Plugin.Velox.Plugin.Controls.ConnectionStatusControl;
using Maps.Plugin.Velox.Plugin.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using Xunit;

namespace Maps.Plugin.Velox.Plugin.Tests
{
    public class ProviderTests
    {
        [Fact]
        public void EnablingConnectsVeloxAndDisablingDisconnects()
        {
            var session = Session.Licensed();

            session.Provider.EnableProvider(AnalyticsProviderType.Velox);
            Assert.True(session.Provider.IsAvailable);
            Assert.Equal(ConnectedStatus.Connected, session.Provider.ProviderService.ConnectedStatus);
            // Enabling is persisted, not only kept in memory.
            Assert.True(StoredSettings(session).IsVeloxEnabled);

            session.Provider.DisableProvider(AnalyticsProviderType.Velox);
            Assert.False(session.Provider.IsAvailable);
            Assert.False(StoredSettings(session).IsVeloxEnabled);
        }

        [Fact]
        public void FailedConnectOrAnotherProviderKeyLeavesVeloxDisabled()
        {
            var session = Session.Licensed();

            // Only the Velox key can be enabled; other keys throw ArgumentException.
            var unsupported = Assert.Throws<ArgumentException>(() => session.Provider.EnableProvider(AnalyticsProviderType.None));
            Assert.Equal("Provider key 'None'is not supported", unsupported.Message);

            // Closing first makes the connect fail, so enabling throws, and neither availability
            // nor the stored flag is left on.
            session.Velox.CloseVelox();
            Assert.Throws<InvalidOperationException>(() => session.Provider.EnableProvider(AnalyticsProviderType.Velox));
            Assert.False(session.Provider.IsAvailable);
            Assert.False(StoredSettings(session).IsVeloxEnabled);
        }

        [Fact]
        public void ConnectionStatusFollowsVeloxUntilItIsClosed()
        {
            var session = Session.Licensed();
            var service = session.Provider.ProviderService;
            // With no provider selected, the health status is a warning rather than an error.
            Assert.Equal(AnalyticsHealthStatus.Warning, session.Provider.GetHealthStatus());
            Assert.Equal("No Analytics provider selected. Open Settings => Analytics and select a provider", service.ConnectedStatusHint);

            session.Connect();
            // The view model and the handlers are attached after connecting, so they only record
            // changes caused by the close below.
            var light = new ConnectionStatusViewModel(session.Velox);
            var lightChanges = new List<string>();
            light.PropertyChanged += (sender, e) => lightChanges.Add(e.PropertyName);
            var statusChanges = 0;
            session.Provider.StatusChanged += (sender, e) => statusChanges++;
            Assert.Equal(AnalyticsHealthStatus.Good, session.Provider.GetHealthStatus());
            Assert.Equal("Connected to Velox analytics provider", service.ConnectedStatusHint);
            Assert.Equal(HealthStatus.Running, light.Status);

            session.Velox.CloseVelox();

            // Closing while connected turns the status, hint, health and light to error.
            Assert.Equal(ConnectedStatus.Error, service.ConnectedStatus);
            Assert.Equal("Velox was closed.", service.ConnectedStatusHint);
            Assert.Equal(AnalyticsHealthStatus.Error, session.Provider.GetHealthStatus());
            Assert.Equal(HealthStatus.Error, light.Status);
            // Only Status is raised, exactly once.
            Assert.Equal(new[] { nameof(ConnectionStatusViewModel.Status) }, lightChanges);
            // StatusChanged fires once for the close.
            Assert.Equal(1, statusChanges);
            // The user sees one dialog message, and it tells them how to reconnect.
            Assert.Equal("Connection error: Velox was closed. Start Velox and enable it again in the settings.", Assert.Single(session.Host.Dialogs.Messages));
        }

        [Fact]
        public void TemplatesAreCreatedSavedAndFound()
        {
            var session = Session.Licensed().Connect();
            var dataset = session.Provider.GetDataset(session.AddTileLayer(), null);
            dataset.IsAcquisitionEnabled = true;
            var templateId = Guid.NewGuid();
            Assert.False(session.Provider.HasTemplate(templateId));

            // The first save creates the template and links it to the dataset id.
            session.Provider.SaveTemplate(templateId, dataset);
            var template = session.Provider.GetTemplate(templateId);
            Assert.True(template.IsTemplateEnabled);
            Assert.True(template.IsAcquisitionEnabled);
            Assert.Equal(dataset.Id, template.AnalyticsDatasetId);

            dataset.IsAcquisitionEnabled = false;
            session.Provider.SaveTemplate(templateId, dataset);
            // Saving again under the same id updates the existing template instance in place.
            Assert.Same(template, session.Provider.GetTemplate(templateId));
            Assert.False(template.IsAcquisitionEnabled);

            // CreateTemplate replaces what GetTemplate returns for that id.
            var created = session.Provider.CreateTemplate(templateId, dataset);
            Assert.Same(created, session.Provider.GetTemplate(templateId));
        }

        [Fact]
        public void VeloxTiffTagsAreFoundAndCopiedIntoAStitchedImage()
        {
            var session = Session.Licensed().Connect().SetUpVelox(Session.Detector("HAADF"));
            // Image acquired by a set-up dataset, expected to carry the provider's TIFF tags.
            var image = session.SetUpDataset(session.AddTileLayer()).Acquire(new AcquisitionParameters())[0].Path;
            var stitched = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".tif");
            // LibTiff writes a minimal 1×1 8-bit grayscale TIFF with none of those tags, standing
            // in as a stitched image.
            using (var tiff = Tiff.Open(stitched, "w"))
            {
                tiff.SetField(TiffTag.IMAGEWIDTH, 1);
                tiff.SetField(TiffTag.IMAGELENGTH, 1);
                tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                tiff.WriteScanline(new byte[1], 0);
            }

            Assert.True(session.Provider.AreTiffTagsAvailable(image));
            Assert.False(session.Provider.AreTiffTagsAvailable(stitched));
            // The first argument is the source; copying from the tagless file fails and returns
            // false.
            Assert.False(session.Provider.CopyImageTiffTags(stitched, image));

            // Copying from the acquired image into the stitched file succeeds, after which the
            // stitched file reports the tags.
            Assert.True(session.Provider.CopyImageTiffTags(image, stitched));
            Assert.True(session.Provider.AreTiffTagsAvailable(stitched));
        }

        private static VeloxSettings StoredSettings(Session session)
        {
            // Reads the plugin's settings back from the host configuration, so the tests check
            // what was persisted rather than provider state.
            return session.Host.Configuration.GetSettings<VeloxSettings>(PluginGuidHolder.Guid, null, null);
        }
    }
}
