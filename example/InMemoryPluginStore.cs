using System.Collections.Concurrent;
using Hostpanel.Sdk.Plugins.Store;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Example;

/// <summary>
/// The host's plug-in store, kept in memory for one run of the example host.
/// </summary>
internal sealed class InMemoryPluginStore : IPluginStore
{
    private readonly ConcurrentDictionary<string, string> _values = new(StringComparer.Ordinal);

    /// <inheritdoc />
    public Task<string?> GetAsync(string key, CancellationToken ct)
        => Task.FromResult(_values.TryGetValue(key, out var value) ? value : null);

    /// <inheritdoc />
    public Task SetAsync(string key, string value, CancellationToken ct)
    {
        _values[key] = value;
        return Task.CompletedTask;
    }
}
