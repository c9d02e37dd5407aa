// Stand-in for the host panel's SDK (Hostpanel.Sdk.Plugins.Lifecycle), which can't be had here: only what the plug-in
// uses, written from its callers.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Lifecycle;

/// <summary>A plug-in that reports how its connection stands.</summary>
public interface IPluginStatus
{
    /// <summary>Checks the connection now.</summary>
    Task<PluginStatusReport> GetStatusAsync(CancellationToken ct);
}

/// <summary>How a plug-in's connection stands, and why.</summary>
public sealed record PluginStatusReport(PluginHealth Health, string Message);
