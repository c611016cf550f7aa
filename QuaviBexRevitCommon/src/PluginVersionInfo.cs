using System;
using System.Reflection;

namespace QuaviBex.RevitCommon
{
    /// <summary>
    /// The plug-in's build version for window titles and the user cabinet. Read in field initialisers
    /// and before the licence gates, so it never throws.
    /// </summary>
    public sealed class PluginVersionInfo
    {
        private PluginVersionInfo(string displayVersion)
        {
            DisplayVersion = displayVersion;
        }

        public string DisplayVersion { get; }

        public static PluginVersionInfo Get(Assembly assembly)
        {
            try
            {
                // The informational version may carry "+commit"; only the version part is shown.
                string informational = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                string version = !string.IsNullOrWhiteSpace(informational)
                    ? informational.Split('+')[0]
                    : assembly?.GetName().Version?.ToString();
                return new PluginVersionInfo(string.IsNullOrWhiteSpace(version) ? "неизвестна" : version);
            }
            catch (Exception)
            {
                return new PluginVersionInfo("неизвестна");
            }
        }

        public static string FormatWindowTitle(string title, Assembly assembly)
        {
            return (title ?? string.Empty) + " — v" + Get(assembly).DisplayVersion;
        }
    }
}
