// Stand-in for the host panel's SDK (Hostpanel.Sdk.Base), which can't be had here: only what the
// plug-in uses, written from its callers.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>
/// The base of a payment plug-in: it reads the settings the host keeps for the plug-in.
/// </summary>
public abstract class PaymentGatewayBase
{
    private readonly IConfiguration _configuration;

    /// <summary>Keeps the configuration the host gave the plug-in created under <paramref name="pluginId"/>.</summary>
    protected PaymentGatewayBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        _configuration = configuration;
    }

    /// <summary>The plug-in's setting under <paramref name="key"/>, or null when it is not set.</summary>
    protected string? GetConfig(string key) => _configuration[key];
}
