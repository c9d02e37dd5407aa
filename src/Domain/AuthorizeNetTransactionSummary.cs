namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

/// <summary>
/// One row of a settled-batch listing: just enough to correlate a gateway transaction with a
/// Hostpanel invoice, without the per-transaction detail lookup.
/// </summary>
/// <param name="TransactionId">The Authorize.Net transaction id.</param>
/// <param name="InvoiceNumber">The merchant reference Hostpanel sent as the invoice number.</param>
/// <param name="Status">The transaction status the gateway reported.</param>
internal sealed record AuthorizeNetTransactionSummary(string TransactionId, string? InvoiceNumber, string Status);
