using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure.Json;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure.Dtos;

/// <summary><c>getTransactionDetailsResponse</c>. When no transaction is found,
/// <c>Transaction</c> is absent and <c>messages</c> carries the gateway's result.</summary>
internal sealed record AuthorizeNetTransactionDetailsWire(
    [property: JsonPropertyName("transaction")] AuthorizeNetTransactionWire? Transaction,
    [property: JsonPropertyName("messages")] AuthorizeNetMessagesWire? Messages = null);

/// <summary>One transaction's detail.</summary>
internal sealed record AuthorizeNetTransactionWire(
    [property: JsonPropertyName("transId"), JsonConverter(typeof(AuthorizeNetScalarTextConverter))] string TransId,
    [property: JsonPropertyName("transactionStatus")] string TransactionStatus,
    [property: JsonPropertyName("order")] AuthorizeNetOrderWire? Order = null,
    [property: JsonPropertyName("settleAmount"), JsonConverter(typeof(AuthorizeNetScalarTextConverter))] string? SettleAmount = null,
    [property: JsonPropertyName("authAmount"), JsonConverter(typeof(AuthorizeNetScalarTextConverter))] string? AuthAmount = null,
    [property: JsonPropertyName("payment")] AuthorizeNetPaymentWire? Payment = null,
    [property: JsonPropertyName("profile")] AuthorizeNetProfileWire? Profile = null)
{
    /// <summary>
    /// Both the length guard and the tail slice use this value, so changing it moves them together.
    /// </summary>
    private const int CardDigits = 4;

    /// <summary>Maps onto the app's <see cref="AuthorizeNetTransaction"/>: the amount is settled-first.</summary>
    public AuthorizeNetTransaction ToDomain() => new(
        TransId,
        Order?.InvoiceNumber,
        TransactionStatus,
        SettleAmount ?? AuthAmount,
        LastFour(Payment?.CreditCard?.CardNumber),
        Profile?.CustomerProfileId,
        Profile?.CustomerPaymentProfileId);

    // The four trailing characters of the masked number, or null when the number is shorter
    // than that or its tail is not all digits.
    private static string? LastFour(string? cardNumber)
    {
        // This guard keeps the slice below from throwing on short input. Exactly four characters
        // pass, and null or shorter input returns null.
        if (cardNumber is null || cardNumber.Length < CardDigits)
        {
            return null;
        }

        // The range takes the last CardDigits characters. For a 16-character number that is the
        // slice 12..16.
        var digits = cardNumber[^CardDigits..];
        // IsAsciiDigit accepts only '0' to '9', so a tail that is still masked or holds other
        // characters gives null rather than a partial value. For example, "XXXX1111" gives "1111",
        // while "XXXX" and "XX1X" give null.
        return digits.All(char.IsAsciiDigit) ? digits : null;
    }
}

/// <summary><c>getTransactionListResponse</c>.</summary>
internal sealed record AuthorizeNetTransactionListWire(
    [property: JsonPropertyName("transactions")] IReadOnlyList<AuthorizeNetTransactionSummaryWire> Transactions,
    [property: JsonPropertyName("totalNumInResultSet"), JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)] long? TotalNumInResultSet = null,
    [property: JsonPropertyName("messages")] AuthorizeNetMessagesWire? Messages = null);

/// <summary>A <c>transaction</c> entry of the list: <c>transId</c>, <c>invoiceNumber</c> and
/// <c>transactionStatus</c>.</summary>
internal sealed record AuthorizeNetTransactionSummaryWire(
    [property: JsonPropertyName("transId"), JsonConverter(typeof(AuthorizeNetScalarTextConverter))] string TransId,
    [property: JsonPropertyName("transactionStatus")] string TransactionStatus,
    [property: JsonPropertyName("invoiceNumber")] string? InvoiceNumber = null)
{
    /// <summary>
    /// The invoice number goes before the status here, so the argument order differs from this
    /// record's parameter order.
    /// </summary>
    public AuthorizeNetTransactionSummary ToDomain() => new(TransId, InvoiceNumber, TransactionStatus);
}

/// <summary>An <c>errors</c> entry of a transaction response.</summary>
internal sealed record AuthorizeNetTransactionErrorWire(
    [property: JsonPropertyName("errorCode")] string? ErrorCode);

/// <summary><c>createTransactionResponse</c>'s <c>transactionResponse</c>: its <c>responseCode</c>,
/// the <c>transId</c> of the transaction and any <c>errors</c>.</summary>
internal sealed record AuthorizeNetTransactionResponseWire(
    [property: JsonPropertyName("responseCode"), JsonConverter(typeof(AuthorizeNetScalarTextConverter))] string ResponseCode,
    [property: JsonPropertyName("transId"), JsonConverter(typeof(AuthorizeNetScalarTextConverter))] string? TransId = null,
    [property: JsonPropertyName("errors")] IReadOnlyList<AuthorizeNetTransactionErrorWire>? Errors = null);
