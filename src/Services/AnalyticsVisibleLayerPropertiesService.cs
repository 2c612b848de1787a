/*
 * Keeps analytics display properties for each multi-channel visible layer and keeps their channel
 * entries in step with the layer's channel definitions. Tile layers hold their properties in the
 * layer data from analyticsLayerDataService, while other layers use the layer data cache. The
 * constructor subscribes to layer add and remove, project change and stitching events. The add and
 * project-changed handlers hook each layer's channel collection and record it in adapterCache, so
 * the collection-changed handler can find the layer from the sender. GetVisibleLayerProperties
 * creates properties lazily when asked to and raises PropertiesCreated each time it does.
 * Stitching and export copy properties to a target layer by matching channel display names.
 */
using Maps.Plugins;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.Dataset;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.TileLayer.LayerData;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.VisibleLayerData;
using Maps.Plugins.Services.AnalyticsService;
using Maps.Plugins.Services.Layers.DataCache;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace Maps.Plugin.Velox.Plugin.Services
{   
    public class AnalyticsVisibleLayerPropertiesService : IAnalyticsVisibleLayerPropertiesService
    {
        private readonly ILayerDataCache<AnalyticsVisibleLayerProperties> visibleLayerPropertiesCache;
        private readonly ILayersManagerService layersManagerService;
        private readonly IAnalyticsLayerDataService analyticsLayerDataService;
        private readonly IApplicationService applicationService;
        private readonly IStitchingService stitchingService;
        /// <summary>
        /// Maps each layer's ChannelDefinitions collection object to its layer, because
        /// CollectionChanged passes only the collection as sender. Dictionary.Add throws on a
        /// duplicate key, so a collection must be registered only once between clearings.
        /// </summary>
        private readonly Dictionary<object, IMultiChannelVisibleLayer> adapterCache = new Dictionary<object, IMultiChannelVisibleLayer>();

        public AnalyticsVisibleLayerPropertiesService(ILayerDataCache<AnalyticsVisibleLayerProperties> propCache,
            ILayersManagerService layersManagerService,
            IAnalyticsLayerDataService analyticsLayerDataService,
            IApplicationService applicationService,
            IStitchingService stitchingService)
        {
            this.layersManagerService = layersManagerService;
            this.analyticsLayerDataService = analyticsLayerDataService;
            this.applicationService = applicationService;
            this.stitchingService = stitchingService;

            visibleLayerPropertiesCache = propCache;

            // Adding and removing a layer keeps the collection subscriptions and adapterCache in
            // step with the layers present.
            layersManagerService.LayerRemoved += LayersManagerService_LayerRemoved;
            layersManagerService.LayerAdded += LayersManagerService_LayerAdded;

            // Changing unhooks the old project's layers and clears the map. Changed then hooks the
            // new project's layers, so adapterCache is rebuilt from them.
            applicationService.CurrentProjectChanging += ApplicationService_CurrentProjectChanging;
            applicationService.CurrentProjectChanged += ApplicationService_CurrentProjectChanged;

            stitchingService.StitchingCompleted += StitchingService_StitchingCompleted;
        }

        private void StitchingService_StitchingCompleted(object sender, StitchingCompletedEventArgs e)
        {
            // e.OutputImageLayer is null if the stitching was canceled
            if (e.OutputImageLayer != null)
            {
                // CopyAnalyticsProperties internally calls GetVisibleLayerProperties for the source layer.
                // If it's an image layer, there will be no analytics properties and no image properties created
                // but also no information stored on the data cache for the source image layer's analytics props.
                var data = CopyAnalyticsProperties(e.SourceTileLayer, e.OutputImageLayer);

                // Null when the source layer has no analytics properties or the copy failed and
                // was logged. Nothing is stored or raised in that case.
                if (data != null)
                {
                    // The properties are stored in the cache under the output layer. The cast
                    // throws if the copied properties are some other implementation of the
                    // interface.
                    visibleLayerPropertiesCache.SetParameters(e.OutputImageLayer, (AnalyticsVisibleLayerProperties)data);
                    OnPropertiesCreated(e.OutputImageLayer, data);                    
                }
            }
        }

        private void ApplicationService_CurrentProjectChanging(object sender, EventArgs args)
        {
            // Runs before the switch, while GetAllLayers still returns the old project's layers,
            // so the handler is removed from the same collections it was added to.
            foreach (var layer in layersManagerService.GetAllLayers())
            {
                if (layer is IMultiChannelVisibleLayer visibilityLayer)
                {
                    ((INotifyCollectionChanged)visibilityLayer.ChannelDefinitions).CollectionChanged -= ChannelDefinitions_CollectionChanged;
                }
            }

            // Emptied so that CurrentProjectChanged can Add the new project's collections without
            // hitting duplicate keys.
            adapterCache.Clear();
        }

        private void ApplicationService_CurrentProjectChanged(object sender, EventArgs args)
        {
            // Hooks every multi-channel layer of the new project, including tile layers. Layers
            // added later are hooked by LayersManagerService_LayerAdded.
            foreach (var layer in layersManagerService.GetAllLayers())
            {
                if (layer is IMultiChannelVisibleLayer visibilityLayer)
                {
                    ((INotifyCollectionChanged)visibilityLayer.ChannelDefinitions).CollectionChanged += ChannelDefinitions_CollectionChanged;
                    adapterCache.Add(visibilityLayer.ChannelDefinitions, visibilityLayer);
                }
            }
        }

        /// <summary>
        /// Hooks a single new layer. The handler is subscribed before the collection is registered,
        /// but both steps complete before control returns to the caller.
        /// </summary>
        private void LayersManagerService_LayerAdded(object sender, LayerEventArgs args)
        {
            if (args.Layer is IMultiChannelVisibleLayer visibilityLayer)
            {
                ((INotifyCollectionChanged)visibilityLayer.ChannelDefinitions).CollectionChanged += ChannelDefinitions_CollectionChanged;
                adapterCache.Add(visibilityLayer.ChannelDefinitions, visibilityLayer);
            }
        }
        
        private void LayersManagerService_LayerRemoved(object sender, LayerEventArgs args)
        {
            if (args.Layer is IMultiChannelVisibleLayer visibilityLayer)
            {
                ((INotifyCollectionChanged)visibilityLayer.ChannelDefinitions).CollectionChanged -= ChannelDefinitions_CollectionChanged;
                adapterCache.Remove(visibilityLayer.ChannelDefinitions);

                // Tile layers keep their properties in their own layer data, not in the cache.
                // Only non-tile layers have a cache entry to drop.
                if (!(visibilityLayer is ITileLayer))
                {
                    visibleLayerPropertiesCache.RemoveParameters(visibilityLayer);
                }
            }
        }

        /// <summary>
        /// Mirrors channel additions and removals into the layer's analytics properties. This runs
        /// only for layers whose layer data has acquisition enabled and that have an analytics
        /// dataset.
        /// </summary>
        private void ChannelDefinitions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                // The indexer throws KeyNotFoundException for an unregistered collection. The
                // catch below logs that exception.
                var adapter = adapterCache[sender];
                var layerData = analyticsLayerDataService.GetLayerData(adapter);
                if (layerData != null && layerData.IsAcquisitionEnabled)
                {
                    var analyticsDataset = adapter.GetAnalyticsDataset();
                    if (analyticsDataset != null)
                    {
                        // Passing create = true makes sure properties exist, and PropertiesCreated
                        // is raised the first time they are made.
                        var visibleLayerProperties = GetVisibleLayerProperties(adapter, true);

                        // Missing groups are added by Guid only when the group counts differ. For
                        // example, a dataset with groups A, B and C against properties holding A
                        // and B adds C.
                        if (visibleLayerProperties.ChannelGroups.Count != analyticsDataset.ChannelGroups.Count)
                        {
                            foreach (var group in analyticsDataset.ChannelGroups)
                            {
                                if (visibleLayerProperties.ChannelGroups.FirstOrDefault(o => o.Guid == group.Guid) == null)
                                {
                                    visibleLayerProperties.AddChannelGroup(new AnalyticsChannelGroup(group.DisplayName, group.Guid));
                                }
                            }
                        }

                        if (e.NewItems != null)
                        {
                            foreach (IChannelDefinition channel in e.NewItems)
                            {
                                // Channels that already have properties are skipped, so adding a
                                // channel again does not overwrite its settings. A channel with no
                                // dataset entry whose Id equals its Guid gets no properties.
                                if (!visibleLayerProperties.ChannelProperties.ContainsKey(channel.Guid))
                                {
                                    var dataChannel = analyticsDataset.Channels.FirstOrDefault(o => o.Id == channel.Guid);

                                    if (dataChannel != null)
                                    {
                                        var element = ToElement(dataChannel.ChannelMetadata.Metadata);
                                        var channelGroupGuid = dataChannel.ChannelMetadata.ChannelGroupGuid;

                                        // If no group is selected, the first grouped channel
                                        // selects its own group. Each grouped channel is then
                                        // selectable and visible only if it is in that group. For
                                        // example, channels in groups A, A and B arriving with
                                        // nothing selected make A the selection, show both A
                                        // channels, and hide the B channel and make it
                                        // unselectable.
                                        if (channelGroupGuid != null)
                                        {
                                            if (visibleLayerProperties.SelectedChannelGroupGuid == null)
                                            {
                                                visibleLayerProperties.SelectedChannelGroupGuid = channelGroupGuid;
                                            }
                                            // Value is safe here because the check just above
                                            // fills SelectedChannelGroupGuid when it is null.
                                            channel.IsSelectable = channelGroupGuid == visibleLayerProperties.SelectedChannelGroupGuid.Value;
                                            channel.IsVisible = channel.IsSelectable;
                                        }

                                        // Ungrouped channels still get properties, with a null
                                        // group, and their IsSelectable and IsVisible flags are
                                        // left unchanged.
                                        visibleLayerProperties.AddChannelProperties(channel.Guid, new AnalyticsChannelProperties(element, channelGroupGuid));
                                    }
                                }
                            }
                        }

                        // Removals drop the properties of each removed channel. A Replace change
                        // carries both NewItems and OldItems, so both blocks run, additions first.
                        if (e.OldItems != null)
                        {
                            foreach (IChannelDefinition channel in e.OldItems)
                            {
                                if (visibleLayerProperties.ChannelProperties.ContainsKey(channel.Guid))
                                {
                                    visibleLayerProperties.RemoveChannelProperties(channel.Guid);
                                }
                            }
                        }


                    }
                }
            }
            catch(Exception ex)
            {
                // The exception is logged and swallowed, so a failure while handling one change
                // does not reach the code that changed the collection.
                Log.Error("Exception in AnalyticsVisibleLayerPropertiesService.ChannelDefinitions_CollectionChanged.", ex);
            }
            
        }

        /// <summary>
        /// Returns the default Element value, zero, when the Element key is missing, empty or
        /// cannot be parsed. A non-string value makes the cast throw, and the caller's catch logs
        /// it.
        /// </summary>
        private Element ToElement(Dictionary<string, object> metadata)
        {
            Element element = 0;
            if (metadata.ContainsKey("Element") && !string.IsNullOrEmpty((string)metadata["Element"]))
            {
                // Enum.TryParse is case-sensitive here and also accepts numeric strings. When
                // parsing fails it sets element back to zero.
                if (!Enum.TryParse(metadata["Element"].ToString(), out element))
                {
                    Log.Warning($"Element: {metadata["Element"]} could not parse to Element enum.");
                }
            }

            return element;
        }

        /// <inheritdoc />
        public IAnalyticsChannelProperties GetChannelProperties(IMultiChannelVisibleLayer visibleLayer, Guid channelGuid)
        {
            IAnalyticsVisibleLayerProperties visibleLayerProperties = null;

            // Never creates properties. This throws the same ArgumentException whether the layer
            // has no properties or the channel is missing.
            if (TryGetVisibleLayerProperties(visibleLayer, out visibleLayerProperties) && visibleLayerProperties.ChannelProperties.ContainsKey(channelGuid))
            {
                return visibleLayerProperties.ChannelProperties[channelGuid];
            }
            throw new ArgumentException("VisibleLayer properties not found.", nameof(visibleLayer));
        }

        /// <inheritdoc />
        public IAnalyticsVisibleLayerProperties GetVisibleLayerProperties(IMultiChannelVisibleLayer visibleLayer)
        {
            // The public lookup never creates properties. It returns null when none exist yet.
            return GetVisibleLayerProperties(visibleLayer, false);
        }

        /// <summary>
        /// When create is true, missing properties are made and announced through
        /// PropertiesCreated. When it is false, the method only reads.
        /// </summary>
        private IAnalyticsVisibleLayerProperties GetVisibleLayerProperties(IMultiChannelVisibleLayer visibleLayer, bool create)
        {
            if (visibleLayer is ITileLayer tileLayer)
            {
                var layerData = analyticsLayerDataService.GetLayerData(tileLayer);

                // A tile layer without layer data returns null even when create is true.
                if (layerData == null)
                {
                    return null;
                }
                else if (layerData.AnalyticsVisibleLayerProperties == null && create)
                {
                    // The properties are attached to the tile layer's own layer data, so no cache
                    // entry is made for tile layers.
                    layerData.AnalyticsVisibleLayerProperties = new AnalyticsVisibleLayerProperties();
                    OnPropertiesCreated(visibleLayer, layerData.AnalyticsVisibleLayerProperties);
                }

                return layerData.AnalyticsVisibleLayerProperties;
            }
            else
            {
                // On failing to retrieve the specific parameter that is requested, the LayerDataCache will throw.
                // GetOrCreateParameters checks internally if the layer still exists and then attempts to create
                // a new plugin parameters instance. If the layer doesn't exist anymore there is no exception.
                var result = visibleLayerPropertiesCache.GetParameters(visibleLayer);
                if (result == null && create)
                {
                    // Per the comment above, this returns null without throwing if the layer no
                    // longer exists. PropertiesCreated is still raised in that case, with null
                    // data.
                    result = visibleLayerPropertiesCache.GetOrCreateParameters(visibleLayer);
                    OnPropertiesCreated(visibleLayer, result);
                }

                return result;
            }
        }

        /// <inheritdoc />
        public bool TryGetChannelProperties(IMultiChannelVisibleLayer visibleLayer, Guid channelGuid, out IAnalyticsChannelProperties result)
        {
            // This is the non-throwing form of GetChannelProperties and never creates properties.
            result = null;
            
            IAnalyticsVisibleLayerProperties visibleLayerProperties = null;

            if (TryGetVisibleLayerProperties(visibleLayer, out visibleLayerProperties) && visibleLayerProperties.ChannelProperties.ContainsKey(channelGuid))
            {
                result = visibleLayerProperties.ChannelProperties[channelGuid];
            }

            // False also when the stored channel entry itself is null.
            return result != null;
        }

        /// <inheritdoc />
        public bool TryGetVisibleLayerProperties(IMultiChannelVisibleLayer visibleLayer, out IAnalyticsVisibleLayerProperties result)
        {
            // Uses the same lookup split as GetVisibleLayerProperties, but never creates anything.
            if (visibleLayer is ITileLayer tileLayer)
            {
                result = analyticsLayerDataService.GetLayerData(tileLayer)?.AnalyticsVisibleLayerProperties;
            }
            else
            {
                result = visibleLayerPropertiesCache.GetParameters(visibleLayer);
            }
            // if there is no parameter data for the map, result will be null
            return result != null;
        }

        /// <summary>
        /// Occurs when the layer properties for a map were created.
        /// </summary>
        public event EventHandler<PropertiesCreatedEventArgs> PropertiesCreated;

        /// <summary>
        /// Callers raise this only after the properties are stored, so handlers can look them up
        /// right away.
        /// </summary>
        private void OnPropertiesCreated(IMultiChannelVisibleLayer layer, IAnalyticsVisibleLayerProperties data)
        {
            PropertiesCreated?.Invoke(this, new PropertiesCreatedEventArgs(layer, data));
        }

        /// <inheritdoc />
        public IAnalyticsVisibleLayerProperties CopyAnalyticsProperties(IMultiChannelVisibleLayer sourceLayer, IMultiChannelVisibleLayer targetLayer)
        {
            // Stays null when the source has no properties or any step throws.
            IAnalyticsVisibleLayerProperties analyticsVisibleLayerProperties = null;

            try
            {
                // GetVisibleLayerProperties can return null if the tile layer doesn't have TEM data.
                var properties = GetVisibleLayerProperties(sourceLayer);
                if (properties != null)
                {
                    // Cloned so that remapping the channels leaves the source layer's properties
                    // untouched. A non-ICloneable implementation throws here and ends up as null.
                    analyticsVisibleLayerProperties = (IAnalyticsVisibleLayerProperties)((ICloneable)properties).Clone();

                    // Replace channel guids in the newly created stitched image layer
                    var cloneChannelData = new Dictionary<Guid, IAnalyticsChannelProperties>(analyticsVisibleLayerProperties.ChannelProperties);
                    foreach (var channel in cloneChannelData)
                    {
                        // Remove old channel
                        analyticsVisibleLayerProperties.RemoveChannelProperties(channel.Key);

                        // Maps source Guid to display name to target Guid. For example, a source
                        // channel S named "Fe" moves its properties to the target channel named
                        // "Fe" with Guid T. If either First finds no match, the whole copy fails
                        // and returns null. With duplicate names, the first match is used.
                        var origChannelName = sourceLayer.ChannelDefinitions.First(c => c.Guid == channel.Key).DisplayName;
                        var targetChannelGuid = targetLayer.ChannelDefinitions.First(c => c.DisplayName == origChannelName).Guid;

                        analyticsVisibleLayerProperties.AddChannelProperties(targetChannelGuid, channel.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Exception in AnalyticsVisibleLayerPropertiesService.CopyAnalyticsProperties.", ex);
                analyticsVisibleLayerProperties = null;
            }
            
            return analyticsVisibleLayerProperties;
        }

        /// <summary>
        /// Writes the copied properties into the target project's configuration rather than into
        /// this service's cache. Tile targets are skipped.
        /// </summary>
        public void OnExportLayer(IMultiChannelVisibleLayer sourceVisibleLayer, IMultiChannelVisibleLayer targetVisibleLayer, IConfigurationProvider targetProjectConfigurationProvider)
        {
            if (!(targetVisibleLayer is ITileLayer))
            {
                var copiedAnalyticsProps = this.CopyAnalyticsProperties(sourceVisibleLayer, targetVisibleLayer);

                if (copiedAnalyticsProps != null)
                {
                    targetProjectConfigurationProvider.StoreLayerData(PluginGuidHolder.Guid, targetVisibleLayer, copiedAnalyticsProps);
                }
            }

        }
    }
}
