/*
 * Tests how channel and channel-group properties of a tile layer are built, copied on stitching
 * and export, and switched by the quant-mode view model. xUnit makes a new instance for each fact,
 * so each test gets its own licensed Session, one tile layer added in the constructor, and fresh
 * random group guids eds and eels. The Properties helper stores ready-made properties in the
 * layer's analytics data and adds matching channel definitions to the layer. The tests then drive
 * the host (layer list, stitching, selection) and read back what the service and the view model
 * expose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Host;
using Maps.Plugin.Velox.Plugin.Controls.QuantModeControl;
using Maps.Plugin.Velox.Plugin.Services;
using Maps.Plugins;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.TileLayer.LayerData;
using Maps.Plugins.Services.AnalyticsService;
using Moq;
using Xunit;

namespace Maps.Plugin.Velox.Plugin.Tests
{
    public class ChannelTests
    {
        /// <summary>
        /// Group guids shared by the helpers and the assertions; because they are random per
        /// instance, a match can only come from groups this test registered.
        /// </summary>
        private readonly Guid eds = Guid.NewGuid();
        private readonly Guid eels = Guid.NewGuid();
        private readonly Session session = Session.Licensed();
        private readonly TileLayer layer;

        public ChannelTests()
        {
            // Built here so that every fact works on a tile layer that belongs to this instance's
            // session.
            layer = session.AddTileLayer();
        }

        /// <summary>
        /// Expression-bodied, so the service is looked up again on every access rather than held in
        /// a field.
        /// </summary>
        private IAnalyticsVisibleLayerPropertiesService Service => VeloxPluginServices.Get<IAnalyticsVisibleLayerPropertiesService>();

        [Fact]
        public void ChannelPropertiesAreBuiltAsALayersChannelsArrive()
        {
            // VeloxAnalyticsDataset.Channels names a WPF colour, so a mocked provider hands the channels over
            var fe = Guid.NewGuid();
            // Second channel guid, tied below to the eels group, so the test can check a channel
            // outside the first group.
            var feEels = Guid.NewGuid();
            var dataset = new Mock<IAnalyticsDataset>();
            // Group order here fixes the expected order of properties.ChannelGroups and makes eds
            // the group expected to be selected first.
            dataset.Setup(d => d.ChannelGroups).Returns(new List<IAnalyticsChannelGroup> { new AnalyticsChannelGroup("EDS", eds), new AnalyticsChannelGroup("EELS", eels) });
            dataset.Setup(d => d.Channels).Returns(new List<IChannel> { Channel(fe, eds), Channel(feEels, eels) });
            var provider = new Mock<IAnalyticsProvider>();
            // It.IsAny makes the mocked provider hand out this one dataset whatever layer or
            // configuration is passed.
            provider.Setup(p => p.GetDataset(It.IsAny<ILayer>(), It.IsAny<IConfigurationProvider>())).Returns(dataset.Object);
            session.Host.Analytics.RegisterAnalyticsProvider(AnalyticsProviderType.None, provider.Object);
            // Registering alone is not enough; the provider under this key must also be made the
            // current one for the mock to be asked.
            session.Host.Analytics.SetAnalyticsProvider(AnalyticsProviderType.None);
            // Acquisition is switched on in the layer's analytics data before any channel arrives;
            // the assertions below expect properties to be built for this layer.
            VeloxPluginServices.Get<IAnalyticsLayerDataService>().CreateLayerData(layer).IsAcquisitionEnabled = true;
            // a tile layer removed and added again is followed as before
            session.Host.Layers.Remove(layer);
            session.Host.Layers.Add(layer);

            // Channels are added only after the layer is back in the host, so building the
            // properties has to be triggered by these additions; each guid matches one channel of
            // the mocked dataset.
            layer.Channels.Add(new ChannelDefinition(fe, "Fe"));
            layer.Channels.Add(new ChannelDefinition(feEels, "Fe EELS"));

            var properties = Service.GetVisibleLayerProperties(layer);
            Assert.Equal(new[] { eds, eels }, properties.ChannelGroups.Select(group => group.Guid));
            Assert.Equal(eds, properties.SelectedChannelGroupGuid);
            // Element comes from the "Element" metadata entry set up in the Channel helper, which
            // is "Fe" for both channels.
            Assert.Equal(Element.Fe, Service.GetChannelProperties(layer, feEels).Element);
            Assert.Equal(eels, Service.GetChannelProperties(layer, feEels).ChannelGroupGuid);
            // Only channels of the selected group (eds) are expected to be visible and selectable;
            // the eels channel is expected to be neither.
            Assert.True(layer.Channels[0].IsVisible && layer.Channels[0].IsSelectable);
            Assert.False(layer.Channels[1].IsVisible || layer.Channels[1].IsSelectable);

            layer.Channels.RemoveAt(1);
            // Removing the channel from the layer drops its properties, so TryGetChannelProperties
            // returns false instead of finding stale data.
            Assert.False(Service.TryGetChannelProperties(layer, feEels, out _));
        }

        [Fact]
        public void StitchingAndExportCopyChannelPropertiesByChannelName()
        {
            var fe = Guid.NewGuid();
            // Seeds one channel fe of group eds on the source layer with element Fe.
            var properties = Properties((fe, "Fe", Element.Fe, eds));
            var stitched = new ImageLayer();
            // The stitched channel has a new guid and only shares the name "Fe", so the properties
            // can only be carried over by matching names.
            stitched.Channels.Add(new ChannelDefinition(Guid.NewGuid(), "Fe"));
            var created = new List<PropertiesCreatedEventArgs>();
            Service.PropertiesCreated += (sender, e) => created.Add(e);

            // A completion without an output layer is expected to create nothing; the Single
            // assertion below fails if it raised PropertiesCreated.
            session.Host.Stitching.Complete(layer, null);
            session.Host.Stitching.Complete(layer, stitched);

            Assert.Equal(Element.Fe, Service.GetChannelProperties(stitched, stitched.Channels[0].Guid).Element);
            Assert.Same(stitched, Assert.Single(created).VisibleLayer);
            // Copying to the stitched layer leaves the source layer's properties in place.
            Assert.True(properties.ChannelProperties.ContainsKey(fe));

            var exported = new ImageLayer();
            exported.Channels.Add(new ChannelDefinition(Guid.NewGuid(), "Fe"));
            var otherProject = new ConfigurationProvider(Session.NewProjectFolder());
            // Export writes into the other project's configuration, keyed by the exported layer's
            // own channel guid found through the shared name.
            Service.OnExportLayer(stitched, exported, otherProject);
            var stored = otherProject.GetLayerData<AnalyticsVisibleLayerProperties>(PluginGuidHolder.Guid, exported);
            Assert.Equal(Element.Fe, stored.ChannelProperties[exported.Channels[0].Guid].Element);
        }

        [Fact]
        public void QuantModeShowsTheStoredGroupAndKeepsTheVisibleElementsWhenSwitched()
        {
            // Four channels, two per group; channel order is Fe EDS, Cu EDS, Fe EELS, Cu EELS,
            // which the index-based assertions below depend on.
            var properties = Properties((Guid.NewGuid(), "Fe EDS", Element.Fe, eds), (Guid.NewGuid(), "Cu EDS", Element.Cu, eds),
                (Guid.NewGuid(), "Fe EELS", Element.Fe, eels), (Guid.NewGuid(), "Cu EELS", Element.Cu, eels));
            properties.SelectedChannelGroupGuid = eels;
            var modes = new QuantModeSelectionViewModel();
            // Making the layer current is what makes the view model build its buttons from the
            // stored properties.
            session.Host.Selection.CurrentLayer = layer;

            Assert.Equal(new[] { "EDS", "EELS" }, modes.ModeButtons.Select(button => button.Content));
            Assert.True(modes.ModeButtons.All(button => button.IsEnabled));
            // The second button is selected because the stored selection is eels, not because of
            // button order.
            Assert.True(modes.ModeButtons[1].IsSelected);
            Assert.False(layer.Channels[0].IsSelectable);
            // Hides Cu EELS so the switch below can show that hidden elements stay hidden.
            layer.Channels[3].IsVisible = false;

            var edsButton = modes.ModeButtons[0];
            edsButton.SelectModeCommand.Execute(edsButton.CommandParameter);

            Assert.Equal(eds, properties.SelectedChannelGroupGuid);
            Assert.True(edsButton.IsSelected);
            // Trace: under EELS, Fe was visible and Cu hidden; after switching to EDS, Fe EDS
            // becomes visible, Cu EDS stays hidden, and both EELS channels are hidden.
            Assert.Equal(new[] { true, false, false, false }, layer.Channels.Select(channel => channel.IsVisible));
            // Every channel of the newly selected EDS group becomes selectable, whatever its
            // visibility; the EELS channels become unselectable.
            Assert.Equal(new[] { true, true, false, false }, layer.Channels.Select(channel => channel.IsSelectable));

            // a layer without channels selected: no buttons of the previous layer stay
            session.Host.Selection.CurrentLayer = Mock.Of<ILayer>();
            Assert.Empty(modes.ModeButtons);
        }

        private static IChannel Channel(Guid id, Guid group)
        {
            // Every channel made here gets the same metadata, so all of them resolve to element
            // Fe.
            var elements = new Dictionary<string, object> { ["Element"] = "Fe" };
            // LINQ-to-Mocks sets both properties at once; ChannelGroupGuid is what ties the
            // channel to eds or eels.
            var metadata = Mock.Of<IAnalyticsChannelMetadata>(m => m.Metadata == elements && m.ChannelGroupGuid == group);
            return new Channel(metadata, id);
        }

        /// <summary>The tile layer's channels with their stored analytics properties.</summary>
        private AnalyticsVisibleLayerProperties Properties(params (Guid Id, string Name, Element Element, Guid Group)[] channels)
        {
            var properties = new AnalyticsVisibleLayerProperties();
            // Both groups are always added, whatever channels are passed, so the quant-mode view
            // has two buttons even when a group has no channel.
            properties.AddChannelGroup(new AnalyticsChannelGroup("EDS", eds));
            properties.AddChannelGroup(new AnalyticsChannelGroup("EELS", eels));
            foreach (var channel in channels)
            {
                properties.AddChannelProperties(channel.Id, new AnalyticsChannelProperties(channel.Element, channel.Group));
                // Properties and channel definition share the same guid, which is how each
                // definition finds its properties.
                layer.Channels.Add(new ChannelDefinition(channel.Id, channel.Name));
            }
            // The properties go into the layer's analytics data without any provider, and the
            // tests read them back through the service and the view model.
            VeloxPluginServices.Get<IAnalyticsLayerDataService>().CreateLayerData(layer).AnalyticsVisibleLayerProperties = properties;
            return properties;
        }
    }
}
