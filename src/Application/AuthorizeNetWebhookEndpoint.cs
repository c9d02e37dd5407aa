using System.Net;
using System.Text;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Application;

/// <summary>
/// Accepts notifications Authorize.Net delivers and signs: verifies the signature,
/// then asks the host to read the payment the notification is about.
/// </summary>
/// <remarks>
/// A delivery that does not carry a valid signature is refused, because only the
/// signature stops a stranger from making the host look. Events that are not about
/// a payment are acknowledged without calling Authorize.Net.
/// </remarks>
internal sealed class AuthorizeNetWebhookEndpoint
{
    /// <summary>The single path this endpoint answers on, as it is declared to the host.</summary>
    public const string Route = "/webhook";

    /// <summary>
    /// The largest body a delivery may carry before it is read.
    /// </summary>
    public const int MaxBodyBytes = 262_144;

    private const string TextPlain = "text/plain; charset=utf-8";
    private const string Acknowledged = "ok";
    /// <summary>
    /// Every refusal sends this same body, so the reply does not say which check failed.
    /// </summary>
    private const string Refused = "Invalid webhook";
    private const string TryAgain = "Try again later";
    private const string RouteNotFoundCode = "route_not_found";

    private readonly string? _signatureKey;
    private readonly Func<IAuthorizeNetApi> _clientFactory;
    private readonly ILogger _logger;

    public AuthorizeNetWebhookEndpoint(
        string? signatureKey, Func<IAuthorizeNetApi> clientFactory, ILogger logger)
    {
        _signatureKey = signatureKey;
        _clientFactory = clientFactory;
        _logger = logger;
    }

    /// <summary>
    /// The answer given to a delivery that cannot be handled now, so the host
    /// resends it rather than treating it as handled.
    /// </summary>
    public static PluginReply Unavailable() => Text(HttpStatusCode.ServiceUnavailable, TryAgain);

    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);

        if (call.Area != PluginArea.Webhook
            || call.Method != PluginRouteMethod.Post
            || call.Route != Route)
        {
            // Any other area, method or path gets a 404 before any signature work is done.
            return PluginReply.Problem((int)HttpStatusCode.NotFound, RouteNotFoundCode);
        }

        // With no key nothing can be verified, so every delivery is refused rather than accepted
        // unsigned.
        if (string.IsNullOrWhiteSpace(_signatureKey))
        {
            _logger.LogWarning(
                "An Authorize.Net webhook arrived but the plugin has no signature key, so it cannot be verified");
            return Text(HttpStatusCode.BadRequest, Refused);
        }

        // The size check runs before the signature, so an oversized body is never hashed.
        if (call.Body.Length > MaxBodyBytes)
        {
            _logger.LogWarning(
                "An Authorize.Net webhook was refused: its body is larger than the {Limit} bytes allowed",
                MaxBodyBytes);
            return Text(HttpStatusCode.BadRequest, Refused);
        }

        // The signature is checked over the raw bytes before parsing, so an unsigned body is never
        // read as an event.
        if (!AuthorizeNetWebhookSignature.IsValid(call.Body.Span, SingleHeader(call), _signatureKey))
        {
            _logger.LogWarning(
                "An Authorize.Net webhook was refused: its signature is missing or does not match");
            return Text(HttpStatusCode.BadRequest, Refused);
        }

        var notification = AuthorizeNetWebhookEvent.Read(call.Body);
        if (notification is null)
        {
            _logger.LogWarning(
                "A signed Authorize.Net webhook was refused: its body is not an event");
            return Text(HttpStatusCode.BadRequest, Refused);
        }

        // Events of any other kind are not payments the host asked about, so the
        // plugin says nothing and still acknowledges.
        if (notification.Kind == AuthorizeNetWebhookEventKind.Payment
            && notification.TransactionId is { } transactionId
            && call.Host is IPluginHostPaymentApi paymentApi)
        {
            // Only the transaction id is taken from the notification. The payment itself is read
            // from the gateway.
            await RequestReadAsync(paymentApi, transactionId, ct);
        }

        // A signed event is acknowledged even when no read was asked for, so the host treats it as
        // handled and does not resend it.
        return Text(HttpStatusCode.OK, Acknowledged);
    }

    private static PluginReply Text(HttpStatusCode status, string body)
        => PluginReply.Raw((int)status, Encoding.UTF8.GetBytes(body), TextPlain);

    private static string? SingleHeader(PluginCall call)
    {
        foreach (var (name, values) in call.Headers)
        {
            if (string.Equals(name, AuthorizeNetWebhookSignature.HeaderName, StringComparison.OrdinalIgnoreCase))
            {
                // A header sent more than once counts as missing, so no single value is picked out
                // from several.
                return values.Count == 1 ? values[0] : null;
            }
        }

        return null;
    }

    /// <summary>
    /// Looks the transaction up to find its <see cref="AuthorizeNetReferences"/>
    /// reference and asks the host to read it, unless the transaction is not for
    /// one of this plugin's payments.
    /// </summary>
    private async Task RequestReadAsync(
        IPluginHostPaymentApi host, string transactionId, CancellationToken ct)
    {
        // Each lookup takes a fresh client from the factory.
        var transaction = await _clientFactory().GetTransactionAsync(transactionId, ct);

        // The reference comes from the gateway's own record, not from the notification body. The
        // read is asked for only when the returned id is the one looked up and the invoice number
        // has this plugin's reference form.
        if (string.Equals(transaction.TransactionId, transactionId, StringComparison.Ordinal)
            && transaction.InvoiceNumber is { } reference
            && AuthorizeNetReferences.IsValidReference(reference))
        {
            await host.RequestOrderReadAsync(reference, ct);
        }
    }
}
