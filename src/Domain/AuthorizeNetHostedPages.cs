using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;
using Hostpanel.Sdk.Plugins.Payment;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

/// <summary>
/// The Accept Hosted payment page an already-issued form token is posted to.
/// </summary>
internal static class AuthorizeNetHostedPages
{
    private const string SandboxHost = "test.authorize.net";
    private const string ProductionHost = "accept.authorize.net";
    private const string PagePath = "/payment/payment";
    private const string TokenField = "token";

    /// <summary>
    /// The POST the browser performs: the page for the mode and the form token.
    /// </summary>
    public static PaymentFormPost FormFor(AuthorizeNetMode mode, string token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        // A mode outside the two known values throws rather than defaulting to either host, so a
        // bad setting cannot reach the wrong environment.
        var host = mode switch
        {
            AuthorizeNetMode.Sandbox => SandboxHost,
            AuthorizeNetMode.Production => ProductionHost,
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown Authorize.Net mode.")
        };

        // The token is the only form field.
        return new PaymentFormPost($"https://{host}{PagePath}", [new KeyValuePair<string, string>(TokenField, token)]);
    }
}
