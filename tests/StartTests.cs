/*
 * Covers the plug-in's start. Without licences it stays inactive and registers no provider, yet
 * default settings and the Velox service exist. With a service locator that hides the microscope
 * manager, it stops before creating the project folder or adding controls. With licences it
 * registers Velox, and a provider enabled in one session becomes current and connected when a
 * second session opens the same project folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Maps.Host;
using Maps.Plugin.Velox.Plugin.Services;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.AnalyticsService.AnalyticsProvider;
using Xunit;

namespace Maps.Plugin.Velox.Plugin.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartsUnlicensedWithDefaultSettingsAndWithoutProvider()
        {
            var session = new Session();

            Assert.Equal("Velox", session.Plugin.DisplayName);
            Assert.Equal(new[] { PluginGuidHolder.TemPluginGuid }, session.Plugin.PluginDependencies);
            Assert.False(session.Plugin.Active);
            Assert.Empty(session.Plugin.GetWorkflows());
            Assert.Empty(session.Host.Analytics.RegisteredAnalyticsProviderTypes);
            var settings = session.Host.Configuration.GetSettings<VeloxSettings>(PluginGuidHolder.Guid, null, null);
            Assert.False(settings.IsVeloxEnabled);
            Assert.Equal(0.5, settings.DefaultAdditiveOpacity);
            Assert.NotNull(session.VeloxService);
        }

        [Fact]
        public void StopsWithoutTheTemPluginsMicroscopeManager()
        {
            var host = new MapsHost(Session.NewProjectFolder());
            var plugin = new VeloxPlugin();

            // The plug-in is started directly because Session expects Initialize to fail at the
            // WPF views; here it must stop earlier without throwing.
            plugin.Initialize(new WithoutMicroscope(host));

            Assert.False(Directory.Exists(host.Configuration.ProjectFolder));
            Assert.Empty(host.UIPopulation.Controls);
        }

        [Fact]
        public void LicensedStartRegistersVeloxAndSelectsItOnceEnabledAndStored()
        {
            var first = Session.Licensed();
            Assert.True(first.Plugin.Active);
            Assert.Equal(AnalyticsProviderType.Velox, Assert.Single(first.Host.Analytics.RegisteredAnalyticsProviderTypes));
            Assert.Null(first.Host.Analytics.Current);
            first.Provider.EnableProvider(AnalyticsProviderType.Velox);
            // After Close the service reports NoSelection; the second session on the same folder
            // expects Velox current and Connected, so the enabled state has to outlive the first
            // plug-in instance.
            first.Plugin.Close();
            Assert.Equal(ConnectedStatus.NoSelection, first.VeloxService.ConnectedStatus);

            var second = new Session(first.Host.Configuration.ProjectFolder, Session.AllLicences);

            Assert.Same(second.Provider, second.Host.Analytics.Current);
            Assert.Equal(ConnectedStatus.Connected, second.VeloxService.ConnectedStatus);
        }

        /// <summary>
        /// GetService passes straight through, so only lookups made through GetServices miss the
        /// microscope manager.
        /// </summary>
        private class WithoutMicroscope : IServiceLocator
        {
            private readonly IServiceLocator host;

            public WithoutMicroscope(IServiceLocator host) { this.host = host; }

            public T GetService<T>() where T : class => host.GetService<T>();

            public IEnumerable<T> GetServices<T>() where T : class => host.GetServices<T>().Where(service => !(service is IMicroscopeManager));
        }
    }
}
