namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;

/// <summary>
/// The webhook event kinds this plugin distinguishes.
/// </summary>
internal enum AuthorizeNetWebhookEventKind
{
    /// <summary>A notification that is not a payment event.</summary>
    Other = 1,

    /// <summary>A payment event that names a transaction.</summary>
    Payment = 2,
}
