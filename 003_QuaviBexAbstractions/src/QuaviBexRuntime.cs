/*
 * Keeps a process-wide map from plugin assemblies to their runtime contexts and uses it to decide
 * whether a plugin may run. A loader registers each assembly's context with RegisterContext before
 * plugin code asks for it. TryRequirePluginAccess then runs a fixed chain of checks and stops at
 * the first failure, returning false with a message. Lookups are keyed on the assembly's file
 * location, so registration and lookup must resolve to the same key.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace QuaviBex.Abstractions
{
    public static class QuaviBexRuntime
    {
        public const string UserCabinetPluginId = "user-cabinet";

        /// <summary>
        /// Keys compare ignoring case, so paths that differ only in letter case share one entry;
        /// the concurrent dictionary lets registration and lookup happen on different threads.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IPluginRuntimeContext> Contexts =
            new ConcurrentDictionary<string, IPluginRuntimeContext>(StringComparer.OrdinalIgnoreCase);

        public static void RegisterContext(Assembly assembly, IPluginRuntimeContext context)
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            if (context == null) throw new ArgumentNullException(nameof(context));
            // Indexer assignment replaces any earlier context for the same key instead of
            // throwing.
            Contexts[GetAssemblyKey(assembly)] = context;
        }

        public static void ClearContext(Assembly assembly)
        {
            if (assembly == null) return;
            Contexts.TryRemove(GetAssemblyKey(assembly), out _);
        }

        public static bool TryGetContext(Assembly assembly, out IPluginRuntimeContext? context)
        {
            context = null;
            if (assembly == null) return false;
            return Contexts.TryGetValue(GetAssemblyKey(assembly), out context);
        }

        public static bool TryRequirePluginAccess(
            Assembly assembly,
            string? pluginId,
            out IPluginRuntimeContext? context,
            out string errorMessage)
        {
            context = null;
            errorMessage = string.Empty;

            if (assembly == null)
            {
                errorMessage = "Assembly is not specified.";
                return false;
            }

            if (!TryGetContext(assembly, out context) || context == null)
            {
                errorMessage = "Plugin runtime context was not provided by AltaFen. Start the plugin through QuaviBex loader.";
                return false;
            }

            if (context.Host == null)
            {
                errorMessage = "QuaviBex host is not available.";
                return false;
            }

            // A null pluginId is compared as an empty string, so it matches only a context whose
            // PluginId is empty.
            if (!string.Equals(context.PluginId, pluginId ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                errorMessage = "Plugin context does not match the requested plugin id.";
                return false;
            }

            if (context.Host.License == null)
            {
                errorMessage = "License context is not available.";
                return false;
            }

            // The service plugin skips the execution check below but still needs HasPluginAccess,
            // so with an inactive license the user-cabinet plugin runs only if the host grants it
            // access.
            bool isServicePlugin = IsServicePlugin(pluginId);

            if (!context.Host.License.AllowsPluginExecution && !isServicePlugin)
            {
                errorMessage = string.IsNullOrWhiteSpace(context.Host.License.StatusMessage)
                    ? "License does not allow plugin execution."
                    : context.Host.License.StatusMessage!;
                return false;
            }

            if (!context.Host.HasPluginAccess(pluginId))
            {
                errorMessage = "The current license does not include access to this plugin.";
                return false;
            }

            return true;
        }

        public static IPluginRuntimeContext GetRequiredContext(Assembly assembly)
        {
            if (!TryGetContext(assembly, out var context) || context == null)
                throw new InvalidOperationException("Plugin runtime context is missing.");
            return context;
        }

        public static bool IsServicePlugin(string? pluginId)
        {
            // Trims whitespace and ignores case, so " User-Cabinet " counts as the service plugin;
            // null becomes empty and returns false.
            return string.Equals((pluginId ?? string.Empty).Trim(), UserCabinetPluginId, StringComparison.OrdinalIgnoreCase);
        }

        private static string GetAssemblyKey(Assembly assembly)
        {
            string? location = assembly.Location;
            if (!string.IsNullOrWhiteSpace(location))
                return location!;
            // With no file location, the full name is used; the Guid is a last resort and differs
            // on every call.
            return assembly.FullName ?? assembly.GetName().Name ?? Guid.NewGuid().ToString("N");
        }
    }
}
