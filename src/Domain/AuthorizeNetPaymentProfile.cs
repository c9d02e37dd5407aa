namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

/// <summary>
/// One card payment profile held on a hosted customer. It identifies which profile the
/// gateway charges, how the stored card reads back (its last four and card-type word), whether
/// the gateway holds it as the customer's default, and the billing details it holds, as read.
/// </summary>
internal sealed record AuthorizeNetPaymentProfile(
    string PaymentProfileId,
    string? CardLastFour,
    string? CardType,
    bool IsDefault,
    System.Text.Json.Nodes.JsonObject? BillTo = null);
