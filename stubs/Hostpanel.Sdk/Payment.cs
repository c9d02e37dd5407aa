// Stand-in for the host panel's SDK (Hostpanel.Sdk.Plugins.Payment), which can't be had here: only
// what the plug-in uses, written from its callers.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.StoredCredentials;

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>A plug-in that takes payments for the host's invoices.</summary>
public interface IPaymentPlugin
{
    /// <summary>The numeric ISO 4217 code of the currency the plug-in charges in.</summary>
    string? CurrencyCode { get; }

    /// <summary>Starts a payment and returns where the payer is sent to pay it.</summary>
    Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct);

    /// <summary>Where the payment the plug-in knows as <paramref name="gatewayOrderId"/> stands.</summary>
    Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct);

    /// <summary>Refunds part or all of a payment and returns the refund's transaction id.</summary>
    Task<string> RefundAsync(string gatewayOrderId, long amountMinor, CancellationToken ct);

    /// <summary>Refunds as the instruction says and returns the refund's transaction id.</summary>
    Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct);
}

/// <summary>What the host asks a payment plug-in to collect.</summary>
public sealed record PaymentInstruction
{
    /// <summary>The host's number of the order being paid.</summary>
    public required string OrderNumber { get; init; }

    /// <summary>The amount, in the currency's minor units.</summary>
    public required long AmountMinor { get; init; }

    /// <summary>Where the payer comes back to.</summary>
    public required string ReturnUrl { get; init; }

    /// <summary>What is paid for.</summary>
    public string? Description { get; init; }

    /// <summary>The invoice's lines.</summary>
    public IReadOnlyList<PaymentInvoiceLine>? Lines { get; init; }

    /// <summary>The payer's customer reference with the plug-in.</summary>
    public string? CustomerRef { get; init; }

    /// <summary>Whether the payer asked to keep the card.</summary>
    public bool SavePaymentMethod { get; init; }

    /// <summary>The payer's email.</summary>
    public string? PayerEmail { get; init; }

    /// <summary>The payer's name.</summary>
    public string? PayerName { get; init; }

    /// <summary>The payer's billing country.</summary>
    public string? BillingCountry { get; init; }

    /// <summary>The payer's phone.</summary>
    public string? PayerPhone { get; init; }

    /// <summary>The payer's language tag.</summary>
    public string? Language { get; init; }
}

/// <summary>One line of the invoice being paid.</summary>
public sealed record PaymentInvoiceLine(string Description, decimal Quantity, long UnitAmountMinor);

/// <summary>A form the payer's browser posts to reach the payment page.</summary>
public sealed record PaymentFormPost(string Action, IReadOnlyList<KeyValuePair<string, string>> Fields);

/// <summary>A started payment: the plug-in's id for it and where the payer goes.</summary>
public sealed record PaymentSession(string GatewayOrderId, string RedirectUrl, PaymentFormPost Form);

/// <summary>Where a payment stands.</summary>
public sealed record GatewayPaymentStatus(
    GatewayPaymentState State,
    string? TransactionId = null,
    string? StatusNote = null,
    long? AmountMinor = null,
    string? Currency = null)
{
    /// <summary>The card the payment kept for the payer, when it kept one.</summary>
    public SavedMethod? SavedMethod { get; init; }
}

/// <summary>What the host asks a payment plug-in to refund.</summary>
public sealed record RefundInstruction(
    string GatewayOrderId,
    long AmountMinor,
    string RefundId,
    long AlreadyRefundedMinor)
{
    /// <summary>The payment's transaction id, when the host knows it.</summary>
    public string? TransactionId { get; init; }
}
