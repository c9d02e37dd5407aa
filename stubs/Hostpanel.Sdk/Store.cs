// Stand-in for the host panel's SDK (Hostpanel.Sdk.Plugins.Store), which can't be had here: only what the plug-in
// uses, written from its callers.
namespace Hostpanel.Sdk.Plugins.Store;

/// <summary>The host's key-value store for a plug-in.</summary>
public interface IPluginStore
{
    /// <summary>The value under <paramref name="key"/>, or null.</summary>
    Task<string?> GetAsync(string key, CancellationToken ct);

    /// <summary>Keeps <paramref name="value"/> under <paramref name="key"/>.</summary>
    Task SetAsync(string key, string value, CancellationToken ct);
}
