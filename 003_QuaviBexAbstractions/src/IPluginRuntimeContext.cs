/*
 * Per-plugin context that QuaviBexRuntime stores per assembly; its PluginId and Host gate access.
 */
using System;

namespace QuaviBex.Abstractions
{
    public interface IPluginRuntimeContext
    {
        string PluginId { get; }
        string PluginDirectory { get; }
        IQuaviBexHost Host { get; }
        DateTimeOffset StartedAtUtc { get; }
    }
}
