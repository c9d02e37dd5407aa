using System.Linq;

using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Lifecycle;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Application;

/// <summary>
/// Turns a gateway reachability probe into the report shown on the plugin's row in settings.
/// </summary>
internal static class AuthorizeNetConnectionReports
{
    /// <summary>
    /// The report after authenticating against a gateway and reading merchant details back.
    /// </summary>
    /// <param name="mode">The environment that was probed.</param>
    /// <param name="currency">The store currency the plugin is transacting in.</param>
    /// <param name="details">What the gateway reported about the merchant account.</param>
    /// <returns>
    /// A warning for settings the account reveals will fail once processing is attempted; healthy
    /// otherwise.
    /// </returns>
    public static PluginStatusReport For(
        AuthorizeNetMode mode,
        AuthorizeNetCurrency currency,
        AuthorizeNetMerchantDetails details)
    {
        // An empty currency list skips this check, so an account that reports no currencies is
        // never warned about one. This warning outranks the test-mode one; only one report is
        // returned.
        if (details.Currencies.Count > 0 &&
            !details.Currencies.Contains(currency.Alpha, StringComparer.OrdinalIgnoreCase))
        {
            return new PluginStatusReport(
                PluginHealth.Warning,
                $"The merchant account does not accept {currency.Alpha}, so payments in that currency will fail.");
        }

        // Test mode only warns in Production; a sandbox probe against a test-mode account stays
        // healthy.
        if (mode == AuthorizeNetMode.Production && details.IsTestMode)
        {
            return new PluginStatusReport(
                PluginHealth.Warning,
                "The credentials work, but the merchant account is in test mode, so no real money moves.");
        }

        return new PluginStatusReport(PluginHealth.Healthy, $"Authorize.Net accepted the credentials for the {mode} environment.");
    }
}
