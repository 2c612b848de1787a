/*
 * Shows one mode button per channel group of the selected multi-channel layer and switches which
 * group's channels are visible and selectable. Selection-service layer changes and
 * properties-created events rebind the view model to the current layer. It listens to that layer's
 * channel collection and to its analytics properties, and every change then rebuilds the buttons
 * and the group-to-channel mapping and restores the stored group. Selecting a mode makes the new
 * group's channels selectable and carries over visibility by element from the old group. All other
 * groups are hidden. The shared state is the current layer, its properties, the selected group and
 * the mapping, and the buttons must be rebuilt before the mapping is filled.
 */
using Maps.Plugin.Velox.Plugin.Services;
using Maps.Plugins;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider.VisibleLayerData;
using Maps.Plugins.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace Maps.Plugin.Velox.Plugin.Controls.QuantModeControl
{
    /// <summary>
    /// DataContext of <see cref="QuantModeSelectionView"/>.
    /// This class uses the multi-channel analytics properties for controlling the visibility and selection of the channels of each channel group.
    /// </summary>
    public class QuantModeSelectionViewModel : ViewModelBase
    {
        /// <summary>
        /// Group currently switched on, or null when none is; it is cleared whenever the view model
        /// unbinds from a layer, and SelectMode compares against it to skip reselecting the same
        /// group.
        /// </summary>
        private Guid? selectedModeGuid = null;

        /// <summary>
        /// Set only while the current layer's channel definitions raise collection changes, and
        /// null if the service returned no properties for that layer.
        /// </summary>
        private IAnalyticsVisibleLayerProperties properties = null;
        private IMultiChannelVisibleLayer currentLayer = null;
        /// <summary>
        /// Maps each group Guid to the current layer's channel definitions in that group; keys are
        /// added by UpdateModeButtons and their lists are filled by UpdateGroupMappings.
        /// </summary>
        private readonly Dictionary<Guid, List<IChannelDefinition>> channelGroupMapping = new Dictionary<Guid, List<IChannelDefinition>>();

        /// <summary>
        /// Both services are looked up on every access rather than cached.
        /// </summary>
        private IAnalyticsVisibleLayerPropertiesService AnalyticsVisibleLayerPropertiesService => VeloxPluginServices.Get<IAnalyticsVisibleLayerPropertiesService>();
        private ISelectionService SelectionService => VeloxPluginServices.Get<ISelectionService>();

        /// <summary>
        /// Storage for the <see cref="ModeButtons"/> property.
        /// </summary>
        private ReadOnlyCollection<ModeButtonViewModel> modeButtons;

        /// <summary>
        /// The <see cref="ModeButtonViewModel"/>s.
        /// <para>
        /// <seealso cref="ModeButtonViewModel"/>
        /// </para>
        /// </summary>
        public ReadOnlyCollection<ModeButtonViewModel> ModeButtons
        {
            get => modeButtons;
            set
            {
                modeButtons = value;
                OnPropertyChanged(nameof(ModeButtons));
            }
        }

        public QuantModeSelectionViewModel()
        {
            SelectionService.CurrentLayerChanged += SelectionService_CurrentLayerChanged;

            // Gives the view an empty list until the first layer change.
            ModeButtons = new List<ModeButtonViewModel>().AsReadOnly();

            AnalyticsVisibleLayerPropertiesService.PropertiesCreated += AnalyticsVisibleLayerPropertiesService_PropertiesCreated;
        }

        /// <summary>
        /// Undoes the subscriptions made in the constructor and in RefreshForCurrentLayer.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                AnalyticsVisibleLayerPropertiesService.PropertiesCreated -= AnalyticsVisibleLayerPropertiesService_PropertiesCreated;
                SelectionService.CurrentLayerChanged -= SelectionService_CurrentLayerChanged;
                if (currentLayer != null && currentLayer.ChannelDefinitions is INotifyCollectionChanged channels)
                {
                    channels.CollectionChanged -= ChannelDefinitions_CollectionChanged;

                    if (properties != null)
                    {
                        properties.PropertyChanged -= AnalyticsProperties_PropertyChanged;
                    }
                    properties = null;
                    selectedModeGuid = null;
                }
                currentLayer = null;
            }
            base.OnDispose(disposing);
        }

        private void AnalyticsVisibleLayerPropertiesService_PropertiesCreated(object sender, PropertiesCreatedEventArgs e)
        {
            // Only properties belonging to the already bound layer matter, so properties created
            // after that layer was selected still get picked up.
            if (currentLayer == e.VisibleLayer)
            {
                RefreshForCurrentLayer();
            }
        }

        private void SelectionService_CurrentLayerChanged(object sender, EventArgs e)
        {
            RefreshForCurrentLayer();
        }

        /// <summary>
        /// Unbinding has to happen before currentLayer is reassigned, because afterwards the old
        /// channel collection and properties can no longer be reached to remove the handlers.
        /// </summary>
        private void RefreshForCurrentLayer()
        {
            if (currentLayer != null && currentLayer.ChannelDefinitions is INotifyCollectionChanged previousChannels)
            {
                previousChannels.CollectionChanged -= ChannelDefinitions_CollectionChanged;
                if (properties != null)
                {
                    properties.PropertyChanged -= AnalyticsProperties_PropertyChanged;
                }
                properties = null;
                selectedModeGuid = null;
            }

            // A layer that is not multi-channel, or no selection at all, yields null, and
            // UpdateState then produces no buttons.
            currentLayer = SelectionService.CurrentLayer as IMultiChannelVisibleLayer;

            if (currentLayer != null && currentLayer.ChannelDefinitions is INotifyCollectionChanged currentChannels)
            {
                currentChannels.CollectionChanged += ChannelDefinitions_CollectionChanged;
                properties = AnalyticsVisibleLayerPropertiesService.GetVisibleLayerProperties(currentLayer);
                if (properties != null)
                {
                    properties.PropertyChanged += AnalyticsProperties_PropertyChanged;
                }
            }

            UpdateState();
        }

        private void AnalyticsProperties_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // SelectedChannelGroupGuid is not in this filter, so SelectMode writing it does not
            // trigger a rebuild.
            if (e.PropertyName == nameof(IAnalyticsVisibleLayerProperties.ChannelGroups) || e.PropertyName == nameof(IAnalyticsVisibleLayerProperties.ChannelProperties))
            {
                UpdateState();
            }
        }

        private void ChannelDefinitions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateState();
        }

        private void UpdateState()
        {
            // The mapping is cleared first because UpdateModeButtons adds a key per group and
            // would throw on keys left over from the last rebuild.
            channelGroupMapping.Clear();
            UpdateModeButtons();
            if (currentLayer != null)
            {
                UpdateGroupMappings();
                DetermineDefaultGroup();
            }
        }

        /// <summary>
        /// Determines which <see cref="ModeButtonViewModel"/> should be selected by default.
        /// Restores the selected channel group stored in the analytics properties of the current layer.
        /// </summary>
        private void DetermineDefaultGroup()
        {
            if (properties != null)
            {
                // If no group is stored, nothing is selected and all channels keep their current
                // state.
                if (properties.SelectedChannelGroupGuid is Guid defaultGuid)
                {
                    // The freshly built buttons start unselected, and SelectMode skips everything
                    // when the Guid equals selectedModeGuid, so the button is marked here
                    // explicitly.
                    SelectModeButton(defaultGuid);
                    SelectMode(defaultGuid);
                }
            }
        }

        /// <summary>
        /// Selects the <see cref="ModeButtonViewModel"/> for the given <see cref="ModeButtonViewModel.GroupGuid"/>.
        /// <para>
        /// <seealso cref="ModeButtonViewModel.IsSelected"/>
        /// <seealso cref="ModeButtonViewModel.GroupGuid"/>
        /// </para>
        /// </summary>
        /// <param name="defaultGuid">The Guid of the <see cref="ModeButtonViewModel"/> that should be selected.</param>
        private void SelectModeButton(Guid defaultGuid)
        {
            // Exactly the button whose group matches ends up selected; if none matches, all are
            // deselected.
            foreach (var buttonVm in ModeButtons)
            {
                buttonVm.IsSelected = buttonVm.GroupGuid == defaultGuid;
            }
        }

        /// <summary>
        /// Updates the mapping between <see cref="ModeButtonViewModel"/> and their contained channels.
        /// Channels are grouped by their <see cref="IAnalyticsChannelProperties.ChannelGroupGuid"/>; buttons of non-empty groups are enabled.
        /// </summary>
        private void UpdateGroupMappings()
        {
            if (properties != null)
            {
                // Channel properties without a group, or whose channel is not in the layer's
                // definitions, are skipped; a group Guid that is not among ChannelGroups makes the
                // indexer below throw KeyNotFoundException.
                foreach (var kvp in properties.ChannelProperties)
                {
                    if (kvp.Value.ChannelGroupGuid != null)
                    {
                        var channel = currentLayer.ChannelDefinitions.FirstOrDefault(o => o.Guid == kvp.Key);
                        if (channel != null)
                        {
                            channelGroupMapping[kvp.Value.ChannelGroupGuid.Value].Add(channel);
                        }
                    }
                }

                // Buttons of groups with no matching channels stay disabled, as they were created.
                foreach (var group in channelGroupMapping)
                {
                    if (group.Value.Count > 0)
                    {
                        var modeButton = ModeButtons.FirstOrDefault(o => o.GroupGuid == group.Key);
                        if (modeButton != null)
                        {
                            modeButton.IsEnabled = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the buttons with new instances on every rebuild, so selection and enabled state
        /// are reapplied afterwards; a duplicate group Guid makes channelGroupMapping.Add throw.
        /// </summary>
        private void UpdateModeButtons()
        {
            var buttonVms = new List<ModeButtonViewModel>();

            if (properties != null)
            {
                foreach (var channelGroup in properties.ChannelGroups)
                {
                    buttonVms.Add(new ModeButtonViewModel()
                    {
                        SelectModeCommand = new MapsCommand(SelectMode, nameof(ModeButtonViewModel.SelectModeCommand), false),
                        Content = channelGroup.DisplayName,
                        GroupGuid = channelGroup.Guid,
                        IsEnabled = false,
                        IsSelected = false
                    });
                    channelGroupMapping.Add(channelGroup.Guid, new List<IChannelDefinition>());
                }
            }

            ModeButtons = buttonVms.AsReadOnly();
        }

        /// <summary>
        /// Used by the <see cref="ModeButtonViewModel.SelectModeCommand"/> handler.
        /// </summary>
        /// <param name="param">The <see cref="IAnalyticsChannelGroup.Guid"/> of the <see cref="ModeButtonViewModel"/> that is being selected.</param>
        public void SelectMode(object param)
        {
            // param must be a boxed Guid; it also has to be a key of channelGroupMapping, or
            // TurnOnMode throws.
            var modeGuid = (Guid)param;
            if (selectedModeGuid == null || modeGuid != selectedModeGuid.Value)
            {
                // GetSelectedElements returns a deferred query; TurnOnMode evaluates it while the
                // old group is still visible, so calling TurnOffOtherModes first would make it
                // yield nothing.
                var currentSelectedElements = selectedModeGuid != null ? GetSelectedElements(selectedModeGuid) : null;

                // Example: old group A has a1 (element X, visible) and a2 (element Y, hidden), new
                // group B has b1 (X) and b2 (Y); b1 becomes visible, b2 keeps its visibility, both
                // become selectable, then a1 and a2 are hidden and made unselectable.
                TurnOnMode(modeGuid, currentSelectedElements);
                TurnOffOtherModes(modeGuid);

                selectedModeGuid = modeGuid;
                // Stored in the layer's properties so DetermineDefaultGroup restores this group on
                // the next rebuild.
                properties.SelectedChannelGroupGuid = modeGuid;
                SelectModeButton(modeGuid);
            }
        }

        /// <summary>
        /// Yields the elements of the visible channels in the given group, or an empty list when
        /// the group is null, unknown or properties is missing.
        /// </summary>
        private IEnumerable<Element> GetSelectedElements(Guid? modeGuid)
        {
            IEnumerable<Element> selectedElements = new List<Element>();

            if (modeGuid != null && properties != null)
            {
                foreach (var key in channelGroupMapping.Keys)
                {
                    if (modeGuid.Value == key)
                    {
                        selectedElements = channelGroupMapping[key].Where(o => o.IsVisible).Select(o => GetElementOfChannel(o.Guid));
                    }
                }
            }

            return selectedElements;
        }

        private Element GetElementOfChannel(Guid channelGuid)
        {
            // Mapped channels come from ChannelProperties keys, so this lookup succeeds unless the
            // properties changed without a rebuild.
            return properties.ChannelProperties[channelGuid].Element;
        }

        /// <summary>
        /// Hides all channels that are not in the group <paramref name="selectedModeGuid"/> and makes them unselectable.
        /// </summary>
        private void TurnOffOtherModes(Guid selectedModeGuid)
        {
            foreach (var key in channelGroupMapping.Keys)
            {
                if (selectedModeGuid != key)
                {
                    // Every channel of each other group is hidden and made unselectable, including
                    // channels that were already hidden.
                    foreach (var channel in channelGroupMapping[key])
                    {
                        channel.IsVisible = false;
                        channel.IsSelectable = false;
                    }
                }
            }
        }

        /// <summary>
        /// All channels in the given group will be selectable and visible if their <see cref="IAnalyticsChannelProperties.Element"/> is present in <paramref name="elements"/>.
        /// </summary>
        /// <param name="modeGuid">The <see cref="IAnalyticsChannelGroup.Guid"/> of the group whose channels to turn on.</param>
        /// <param name="elements">The <see cref="IAnalyticsChannelProperties.Element"/>s that should be visible after the group is turned on.</param>
        private void TurnOnMode(Guid modeGuid, IEnumerable<Element> elements)
        {
            // Visibility is only ever turned on here; with null elements (the first selection)
            // channels just become selectable, and Contains re-runs the deferred query for each
            // channel.
            foreach (var channel in channelGroupMapping[modeGuid])
            {
                channel.IsSelectable = true;
                if (elements != null && elements.Contains(GetElementOfChannel(channel.Guid)))
                {
                    channel.IsVisible = true;
                }
            }
        }
    }
}
