using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Application;

/// <summary>
/// Turns a transaction as Authorize.Net reports it into the state the host asked about.
/// </summary>
/// <remarks>
/// <para>
/// A <em>settled</em> transaction is only paid when it is the transaction and
/// the reference that were asked about, and its amount reads in the currency
/// of this plugin. A transaction that does not match is reported as pending,
/// and the case is logged.
/// </para>
/// <para>
/// A declined one is reported as such, and the status Authorize.Net gave is
/// carried with it as the reason. Anything else is a transaction that has not
/// reached an end, so it is reported as pending rather than paid or declined.
/// </para>
/// </remarks>
internal static class AuthorizeNetStatusMapper
{
    public static GatewayPaymentStatus Map(
        AuthorizeNetTransaction transaction,
        string requestedTransactionId,
        string reference,
        AuthorizeNetCurrency currency,
        ILogger logger)
    {
        // Classify decides from the status text alone. Only the paid branch goes on to check ids
        // and amount, because only a paid answer hands the host an amount and a currency.
        return AuthorizeNetStatuses.Classify(transaction.Status) switch
        {
            AuthorizeNetStatusKind.Paid => MapPaid(
                transaction, requestedTransactionId, reference, currency, logger),

            AuthorizeNetStatusKind.Declined => new GatewayPaymentStatus(
                GatewayPaymentState.Declined,
                StatusNote: transaction.Status),

            _ => new GatewayPaymentStatus(
                GatewayPaymentState.Pending,
                StatusNote: transaction.Status),
        };
    }

    private static GatewayPaymentStatus MapPaid(
        AuthorizeNetTransaction transaction,
        string requestedTransactionId,
        string reference,
        AuthorizeNetCurrency currency,
        ILogger logger)
    {
        // ToMinor gives null when the amount does not read in this plugin's currency. That null is
        // treated like an id mismatch below.
        var amountMinor = AuthorizeNetCurrencies.ToMinor(
            transaction.Amount,
            currency);

        // Both tests must pass for a paid answer. Failing either turns it into pending, never
        // declined, so a later read of the same transaction can still report it paid.
        if (!transaction.IsFor(requestedTransactionId, reference)
            || amountMinor is null)
        {
            logger.LogWarning(
                "Authorize.Net transaction {TransactionId} of payment {Reference} reads {Status} but its ids or its amount do not check out, " +
                "so it is reported as pending",
                requestedTransactionId,
                reference,
                transaction.Status);

            return new GatewayPaymentStatus(
                GatewayPaymentState.Pending,
                StatusNote: transaction.Status);
        }

        // The transaction id reported is the one the gateway returned, which IsFor has just tied
        // to the requested id and reference.
        return new GatewayPaymentStatus(
            GatewayPaymentState.Paid,
            transaction.TransactionId,
            transaction.Status,
            amountMinor.Value,
            currency.Numeric);
    }
}
