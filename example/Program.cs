// Does Maps' part in loading the Velox plug-in, and no more: the stand-in host on a project folder,
// MEF discovery of the plug-in, Initialize, a report of what the plug-in registered, Close.
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using Maps.Host;
using Maps.Plugins.Interfaces;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: mono VeloxExample.exe <project folder>");
            return 2;
        }

        var start = DateTime.Now;
        var host = new MapsHost(args[0]);
        using (var catalog = new AggregateCatalog(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll").Select(LoadableTypes)))
        using (var container = new CompositionContainer(catalog))
        {
            foreach (var plugin in container.GetExportedValues<IPluginFactory>())
            {
                Console.WriteLine($"Found plug-in {plugin.DisplayName} {plugin.Version}, guid {plugin.PluginGuid}");
                Console.WriteLine("Depends on plug-ins: " + string.Join(", ", ((IPluginDependencies)plugin).PluginDependencies));

                try
                {
                    plugin.Initialize(host);
                }
                catch (Exception e) when ((e is FileNotFoundException || e is TypeLoadException) && e.Message.Contains("'Presentation"))
                {
                    // Mono has no WPF: AddControls, which names the views, cannot run here (after GetTypes Mono reports it as a TypeLoadException)
                    Console.WriteLine("The plug-in's controls need WPF, which is not here; going on without them.");
                }

                Console.WriteLine("Active (analytics licensed): " + plugin.Active);
                Console.WriteLine("Analytics providers registered: " + string.Join(", ", host.Analytics.RegisteredAnalyticsProviderTypes));
                foreach (var file in Directory.GetFiles(host.Configuration.GetPluginProjectFolder(plugin.PluginGuid), "*.xml"))
                {
                    var when = File.GetLastWriteTime(file) < start ? "read back, stored by an earlier run" : "stored by this run";
                    Console.WriteLine($"Settings file {file}, {when}:");
                    Console.WriteLine(File.ReadAllText(file));
                }
                Console.WriteLine("Controls added: " + string.Join(", ", host.UIPopulation.Controls.Select(c => c.GetType().Name)));

                plugin.Close();
                Console.WriteLine("Closed.");
            }
        }
        return 0;
    }

    /// <summary>
    /// A catalog of the assembly's exported types: without WPF the plug-in's views do not load, and MEF must not reflect over them.
    /// </summary>
    private static TypeCatalog LoadableTypes(string assemblyFile)
    {
        Type[] types;
        try
        {
            types = Assembly.LoadFrom(assemblyFile).GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            types = e.Types;
        }
        return new TypeCatalog(types.Where(type => type != null && type.IsDefined(typeof(ExportAttribute), true)));
    }
}
