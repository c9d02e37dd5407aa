namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

/// <summary>
/// A transaction as reported by the transaction-details endpoint.
/// </summary>
/// <param name="TransactionId">The Authorize.Net transaction id (<c>transId</c>).</param>
/// <param name="InvoiceNumber">
/// The merchant reference Hostpanel sent as <c>invoiceNumber</c>. A transaction is matched back to
/// the invoice being paid or refunded through this value.
/// </param>
/// <param name="Status">The transaction status the gateway reported.</param>
/// <param name="Amount">The amount the transaction settled for, as the gateway worded it.</param>
/// <param name="CardLastFour">The last four digits of the card, as the gateway reported them.</param>
/// <param name="CustomerProfileId">The CIM customer profile the payment belongs to, when there is one.</param>
/// <param name="PaymentProfileId">The CIM payment profile the gateway charged, when there is one.</param>
internal sealed record AuthorizeNetTransaction(
    string TransactionId,
    string? InvoiceNumber,
    string Status,
    string? Amount,
    string? CardLastFour,
    string? CustomerProfileId = null,
    string? PaymentProfileId = null)
{
    /// <summary>
    /// Whether this transaction is the one a Hostpanel message refers to — the requested gateway
    /// transaction id being the same one the reference was sent with.
    /// </summary>
    /// <param name="requestedTransactionId">The gateway transaction id the plugin asked about.</param>
    /// <param name="reference">The merchant reference the plugin would have sent.</param>
    /// <returns><c>true</c> when both the id and the reference agree; <c>false</c> otherwise.</returns>
    public bool IsFor(string requestedTransactionId, string reference) =>
        string.Equals(TransactionId, requestedTransactionId, StringComparison.Ordinal) &&
        string.Equals(InvoiceNumber, reference, StringComparison.Ordinal);
}
