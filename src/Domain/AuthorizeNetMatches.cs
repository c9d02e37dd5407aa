using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

/// <summary>
/// Reads one reference's recorded transactions and says which of them, if any, carries the
/// payment. Only transactions whose invoice number is the payment reference count, and refund
/// transactions are left out.
///
/// A captured or settled transaction stands for the money and makes the payment Paid; more than
/// one distinct captured transaction under the same reference is refused. With none captured,
/// one still awaiting judgement makes it Pending, any other recorded transaction makes it
/// Declined with the last one's status, and no transaction at all leaves it Pending.
/// </summary>
internal static class AuthorizeNetMatches
{
    public static AuthorizeNetMatch Choose(
        IReadOnlyList<AuthorizeNetTransactionSummary> found,
        string reference)
    {
        ArgumentNullException.ThrowIfNull(found);
        ArgumentException.ThrowIfNullOrWhiteSpace(reference);

        // Invoice numbers are compared ordinally, so a case difference counts as a different
        // reference. Refunds are dropped here, so they never count toward Declined or the last
        // status below.
        var matching = found
            .Where(t => string.Equals(t.InvoiceNumber, reference, StringComparison.Ordinal))
            .Where(t => AuthorizeNetStatuses.Classify(t.Status) != AuthorizeNetStatusKind.Refund)
            .ToList();

        var paid = matching
            .Where(t => AuthorizeNetStatuses.Classify(t.Status) == AuthorizeNetStatusKind.Paid)
            .ToList();

        // A captured transaction is later refunded by its transaction id, so one without a usable
        // id is refused. This is checked ahead of the duplicate guard so a missing id is not
        // misreported as a duplicate payment.
        if (paid.Any(t => !AuthorizeNetReferences.IsValidTransactionId(t.TransactionId)))
        {
            throw new InvalidOperationException(
                "Authorize.Net: a captured transaction of the payment has no usable transaction id.");
        }

        // Two captured transactions under one payment reference are two payments, so neither is
        // chosen.
        var captured = paid.Select(t => t.TransactionId).Distinct(StringComparer.Ordinal).Count();
        if (captured > 1)
        {
            throw new InvalidOperationException(
                "Authorize.Net: more than one captured transaction carries the payment reference, "
                + "so the payment cannot be told apart.");
        }

        // If the same captured id is listed twice, it passes the guard above, and paid[0] is then
        // the one payment.
        if (paid.Count > 0)
        {
            return new AuthorizeNetMatch(
                AuthorizeNetStatusKind.Paid,
                paid[0].TransactionId,
                paid[0].Status);
        }

        // The first awaiting transaction in list order wins, even when declined ones are also
        // present.
        var awaiting = matching.FirstOrDefault(
            t => AuthorizeNetStatuses.Classify(t.Status) == AuthorizeNetStatusKind.Pending);
        if (awaiting is not null)
        {
            return new AuthorizeNetMatch(AuthorizeNetStatusKind.Pending, null, awaiting.Status);
        }

        // The last status depends on the order of found. With no matching record yet, the result
        // is Pending with no status, not a decline.
        return matching.Count > 0
            ? new AuthorizeNetMatch(
                AuthorizeNetStatusKind.Declined,
                null,
                matching[^1].Status)
            : new AuthorizeNetMatch(AuthorizeNetStatusKind.Pending, null, null);
    }
}
