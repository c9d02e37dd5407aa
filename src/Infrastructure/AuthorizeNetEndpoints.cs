using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure;

/// <summary>Resolves the Authorize.Net api endpoint for a mode.</summary>
internal static class AuthorizeNetEndpoints
{
    /// <summary>Sandbox api endpoint.</summary>
    private const string SandboxApi = "https://apitest.authorize.net/xml/v1/request.api";

    /// <summary>Production api endpoint.</summary>
    private const string ProductionApi = "https://api.authorize.net/xml/v1/request.api";

    /// <summary>Builds the api endpoint for a mode.</summary>
    /// <param name="mode">The environment mode.</param>
    /// <returns>The absolute endpoint address.</returns>
    public static Uri ApiFor(AuthorizeNetMode mode) => mode switch
    {
        AuthorizeNetMode.Sandbox => new Uri(SandboxApi),
        AuthorizeNetMode.Production => new Uri(ProductionApi),
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown Authorize.Net mode."),
    };
}
