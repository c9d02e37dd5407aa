using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Application.Interfaces;

/// <summary>
/// The port to Authorize.Net used by the gateway.
/// </summary>
internal interface IAuthorizeNetApi
{
    /// <summary>
    /// Requests a hosted-page token for the supplied payment instruction.
    /// </summary>
    Task<string> CreateHostedPageTokenAsync(PaymentInstruction instruction, AuthorizeNetCurrency currency, CancellationToken ct);

    /// <summary>
    /// The transactions submitted with <paramref name="invoiceNumber"/> as their invoice number.
    /// </summary>
    Task<IReadOnlyList<AuthorizeNetTransactionSummary>> FindTransactionsAsync(
        string invoiceNumber, CancellationToken ct);

    /// <summary>
    /// Reads the transaction named by <paramref name="transactionId"/>.
    /// </summary>
    Task<AuthorizeNetTransaction> GetTransactionAsync(string transactionId, CancellationToken ct);

    /// <summary>
    /// Refunds amountMinor, in the currency's minor units (1250 is 12.50 in a two-decimal
    /// currency), of the transaction named by transactionId, to the card ending cardLastFour;
    /// refundReference tags the refund.
    /// </summary>
    Task<string> RefundAsync(
        string transactionId,
        string cardLastFour,
        AuthorizeNetCurrency currency,
        long amountMinor,
        string refundReference,
        CancellationToken ct);

    /// <summary>
    /// Cancels the transaction named by transactionId.
    /// </summary>
    Task<string> VoidAsync(string transactionId, CancellationToken ct);

    /// <summary>
    /// The details of the merchant account the configured credentials open.
    /// </summary>
    Task<AuthorizeNetMerchantDetails> GetMerchantDetailsAsync(CancellationToken ct);

    /// <summary>
    /// Returns <paramref name="merchantCustomerId"/>'s customer-profile id, creating the profile
    /// when none exists yet.
    /// </summary>
    Task<string> EnsureCustomerProfileAsync(string merchantCustomerId, string email, CancellationToken ct);

    /// <summary>
    /// The profile's stored payment methods.
    /// </summary>
    Task<IReadOnlyList<AuthorizeNetPaymentProfile>> GetPaymentProfilesAsync(string customerProfileId, CancellationToken ct);

    /// <summary>
    /// Marks <paramref name="profile"/> the profile's default payment method.
    /// </summary>
    Task MakeDefaultAsync(string customerProfileId, AuthorizeNetPaymentProfile profile, CancellationToken ct);

    /// <summary>
    /// Removes <paramref name="paymentProfileId"/> from the profile.
    /// </summary>
    Task DeletePaymentProfileAsync(string customerProfileId, string paymentProfileId, CancellationToken ct);

    /// <summary>
    /// Charges <paramref name="amountMinor"/> against a stored payment profile and returns the
    /// outcome.
    /// </summary>
    Task<AuthorizeNetCharge> ChargeProfileAsync(string customerProfileId, string paymentProfileId, AuthorizeNetCurrency currency, long amountMinor, string chargeReference, string description, CancellationToken ct);
}
