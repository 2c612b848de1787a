// Stand-in for Maps' and its TEM plug-in's common types (logging, performance log, ini files, dwell, scan resolution, elements). Not Maps itself.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Maps.Common.Services.Logging;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Common.Services.PerformanceLoggingService;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Common.Types
{
    public static class DoubleExtensions
    {
        /// <summary>True when the values differ by less than one unit of the given decimal place.</summary>
        public static bool DoubleEqualsWithPrecision(this double value, double other, int decimals)
        {
            return Math.Abs(value - other) < Math.Pow(10, -decimals);
        }
    }
}

namespace Maps.Common.Utils
{
    /// <summary>Reads an ini file: [Section] headers and key=value lines.</summary>
    public class IniParser
    {
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <exception cref="FileNotFoundException">The file does not exist.</exception>
        public IniParser(string path)
        {
            var section = string.Empty;
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (line.Contains("=") && !line.StartsWith(";"))
                {
                    var split = line.IndexOf('=');
                    settings[section + "|" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
        }

        /// <returns>The value, or null when the section has no such key.</returns>
        public string GetSetting(string section, string key)
        {
            return settings.TryGetValue(section + "|" + key, out var value) ? value : null;
        }
    }
}

namespace Maps.Common.Services
{
    /// <summary>Maps' services for code that is not handed a service locator.</summary>
    public static class MapsServices
    {
        public static IServiceLocator Locator { get; set; }

        public static T GetService<T>() where T : class => Locator?.GetService<T>();
    }
}

namespace Maps.Common.Services.Logging
{
    public enum Originator { Maps, Plugins }
}

namespace Maps.LoggingService
{
    public interface IMixedLoggingService
    {
        void LogInfo(Type source, string message);
        void LogWarning(Type source, string message);
        void LogError(Type source, string message, Exception exception);
    }

    /// <summary>Writes log entries to the standard error stream.</summary>
    public class LoggingService : IMixedLoggingService
    {
        public static LoggingService Instance { get; } = new LoggingService();

        public void LogInfo(Type source, string message) => Write("INFO", source, message);

        public void LogWarning(Type source, string message) => Write("WARN", source, message);

        public void LogError(Type source, string message, Exception exception) => Write("ERROR", source, message + (exception == null ? "" : " " + exception.Message));

        private static void Write(string level, Type source, string message)
        {
            Console.Error.WriteLine($"{level} {source?.Name}: {message}");
        }
    }
}

namespace Rendario.Applications.Common.Services.PerformanceLoggingService
{
    public interface IPerformanceLog : IDisposable
    {
        List<string> Parameter { get; }
    }

    public interface IPerformanceLoggingService
    {
        IPerformanceLog Log(string tag, Originator originator, params string[] parameters);
    }

    /// <summary>Measures from Log until the log is disposed and writes the time to Maps' logging service.</summary>
    public class PerformanceLoggingService : IPerformanceLoggingService
    {
        public IPerformanceLog Log(string tag, Originator originator, params string[] parameters) => new PerformanceLog(tag, parameters);

        private class PerformanceLog : IPerformanceLog
        {
            private readonly Stopwatch stopwatch = Stopwatch.StartNew();
            private readonly string tag;

            public PerformanceLog(string tag, string[] parameters)
            {
                this.tag = tag;
                Parameter = parameters.ToList();
            }

            public List<string> Parameter { get; }

            public void Dispose()
            {
                Maps.LoggingService.LoggingService.Instance.LogInfo(typeof(PerformanceLoggingService), $"{tag} ({string.Join(", ", Parameter)}): {stopwatch.ElapsedMilliseconds} ms");
            }
        }
    }
}

namespace Rendario.Types
{
    /// <summary>A dwell time; RawValue is in seconds, -1 when it is unknown.</summary>
    public class Dwell
    {
        public Dwell(TimeSpan time)
        {
            RawValue = time.TotalSeconds;
        }

        public double RawValue { get; }
    }
}

namespace Rendario.Applications.Perseus.Base.Types
{
    public struct ScanResolution
    {
        public ScanResolution(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }
    }

    /// <summary>A scan resolution as shown to the user; equal when the resolutions are.</summary>
    public class ScanResolutionDisplay
    {
        public ScanResolutionDisplay() { }

        public ScanResolutionDisplay(ScanResolution resolution)
        {
            Resolution = resolution;
        }

        public ScanResolution Resolution { get; }

        public override bool Equals(object obj) => obj is ScanResolutionDisplay other && other.Resolution.Equals(Resolution);

        public override int GetHashCode() => Resolution.GetHashCode();

        public override string ToString() => $"{Resolution.Width} x {Resolution.Height}";
    }
}

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager
{
    public interface ITemMicroscopeManager : IMicroscopeManager
    {
        IEnumerable<ScanResolution> GetAvailableResolutions();
    }
}

namespace Maps.Plugins
{
    /// <summary>Chemical elements by symbol; None is no element.</summary>
    public enum Element
    {
        None, H, He, Li, Be, B, C, N, O, F, Ne, Na, Mg, Al, Si, P, S, Cl, Ar, K, Ca, Sc, Ti, V, Cr, Mn, Fe, Co, Ni, Cu, Zn,
        Ga, Ge, As, Se, Br, Kr, Rb, Sr, Y, Zr, Nb, Mo, Tc, Ru, Rh, Pd, Ag, Cd, In, Sn, Sb, Te, I, Xe, Cs, Ba, La, Ce, Pr, Nd,
        Pm, Sm, Eu, Gd, Tb, Dy, Ho, Er, Tm, Yb, Lu, Hf, Ta, W, Re, Os, Ir, Pt, Au, Hg, Tl, Pb, Bi, Po, At, Rn, Fr, Ra, Ac,
        Th, Pa, U, Np, Pu, Am, Cm, Bk, Cf, Es, Fm, Md, No, Lr, Rf, Db, Sg, Bh, Hs, Mt, Ds, Rg, Cn, Nh, Fl, Mc, Lv, Ts, Og
    }
}
