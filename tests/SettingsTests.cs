/*
 * Checks the Velox settings tab view model: it imports a settings object, counts as dirty only
 * after a real change, writes edits back on Apply, reports a provider change when Velox is
 * switched on, and follows later changes made directly on the settings object.
 */
using Maps.Plugin.Velox.Plugin.Controls;
using Maps.Plugin.Velox.Plugin.Services;
using Maps.Plugins.ViewModels.Interfaces;
using Xunit;

namespace Maps.Plugin.Velox.Plugin.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsTabImportsEditsAppliesAndFollowsChangesMadeElsewhere()
        {
            var settings = new VeloxSettings();
            var tab = new VeloxSettingsViewModel(settings);
            tab.ImportSettings();
            var changes = 0;
            tab.AreSettingsChanged += (sender, e) => changes++;
            Assert.Equal(ApplySettingsResult.None, tab.Apply());

            // 0.501 is expected not to count as a change while 0.7 does, so very small differences
            // from the imported value are ignored.
            tab.DefaultAdditiveOpacity = 0.501;
            Assert.False(tab.IsDirty);
            tab.DefaultAdditiveOpacity = 0.7;
            Assert.True(tab.IsDirty);
            Assert.Equal(ApplySettingsResult.None, tab.Apply());
            Assert.Equal(0.7, settings.DefaultAdditiveOpacity);

            tab.IsVeloxEnabled = true;
            Assert.Equal(ApplySettingsResult.ProviderChanged, tab.Apply());
            Assert.True(settings.IsVeloxEnabled);
            Assert.False(tab.IsDirty);
            // The count covers every AreSettingsChanged raise since subscription, across the edits
            // and the two applies above, so adding or removing a notification breaks it.
            Assert.Equal(4, changes);

            settings.IsVeloxEnabled = false;
            Assert.False(tab.IsVeloxEnabled);
        }
    }
}
