// Stand-in for the host panel's SDK (Hostpanel.Sdk.Plugins.Endpoints), which can't be had here: only what the plug-in
// uses, written from its callers.
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Endpoints;

/// <summary>A plug-in that answers HTTP calls the host routes to it.</summary>
public interface IPluginEndpoints
{
    /// <summary>Answers one call.</summary>
    Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct);
}

/// <summary>One HTTP call the host routes to a plug-in; <paramref name="Host"/> is the host itself.</summary>
public sealed record PluginCall(
    PluginArea Area,
    PluginRouteMethod Method,
    string Route,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Headers,
    ReadOnlyMemory<byte> Body,
    object? Host);

/// <summary>The answer the host sends back for a plug-in: status, body and content type.</summary>
public sealed record PluginReply(int Status, byte[] Body, string ContentType)
{
    /// <summary>A problem answer naming <paramref name="code"/>.</summary>
    public static PluginReply Problem(int status, string code)
        => new(status, JsonSerializer.SerializeToUtf8Bytes(new { code }), "application/problem+json");

    /// <summary>An answer with the body as given.</summary>
    public static PluginReply Raw(int status, byte[] body, string contentType) => new(status, body, contentType);
}
