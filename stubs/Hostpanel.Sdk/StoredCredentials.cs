// Stand-in for the host panel's SDK (Hostpanel.Sdk.Plugins.StoredCredentials), which can't be had
// here: only what the plug-in uses, written from its callers.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.StoredCredentials;

/// <summary>A plug-in that keeps a client's cards and charges them later.</summary>
public interface IStoredCredentialPlugin
{
    /// <summary>The client's customer with the provider, created when it has none yet.</summary>
    Task<CredentialCustomerResult> EnsureCustomerAsync(CredentialCustomerContext context, CancellationToken ct);

    /// <summary>Starts saving a card on its own.</summary>
    Task<SaveMethodSession> BeginSaveMethodAsync(SaveMethodContext context, CancellationToken ct);

    /// <summary>Ends the saving session <paramref name="sessionId"/>.</summary>
    Task<SavedMethodResult> CompleteSaveMethodAsync(string sessionId, CancellationToken ct);

    /// <summary>Charges a stored card.</summary>
    Task<StoredChargeResult> ChargeAsync(StoredChargeInstruction instruction, CancellationToken ct);

    /// <summary>The charge made under <paramref name="idempotencyKey"/>, if any.</summary>
    Task<StoredChargeLookup> FindChargeAsync(string customerRef, string idempotencyKey, CancellationToken ct);

    /// <summary>The customer's cards.</summary>
    Task<IReadOnlyList<SavedMethod>> ListMethodsAsync(string customerRef, CancellationToken ct);

    /// <summary>Makes one of the customer's cards the default.</summary>
    Task SetDefaultMethodAsync(string customerRef, string methodRef, CancellationToken ct);

    /// <summary>Removes one of the customer's cards.</summary>
    Task RemoveMethodAsync(string customerRef, string methodRef, CancellationToken ct);
}

/// <summary>The host's client a customer is asked for.</summary>
public sealed record CredentialCustomerContext(string ClientReference, string Email);

/// <summary>The provider's customer for a client.</summary>
public sealed record CredentialCustomerResult(string CustomerRef);

/// <summary>What the host asks when a card is to be saved on its own.</summary>
public sealed record SaveMethodContext;

/// <summary>A started saving of a card.</summary>
public sealed record SaveMethodSession;

/// <summary>Whether a card was saved, and which.</summary>
public sealed record SavedMethodResult(bool Saved, SavedMethod? Method);

/// <summary>A stored card.</summary>
public sealed record SavedMethod(
    string MethodRef, string? CardType, string? LastFour, int ExpiryMonth, int ExpiryYear, bool IsDefault);

/// <summary>What the host asks to charge to a stored card.</summary>
public sealed record StoredChargeInstruction
{
    /// <summary>The provider's customer.</summary>
    public required string CustomerRef { get; init; }

    /// <summary>The card.</summary>
    public required string MethodRef { get; init; }

    /// <summary>The amount, in the currency's minor units.</summary>
    public required long AmountMinor { get; init; }

    /// <summary>The numeric ISO 4217 code of the currency.</summary>
    public required string Currency { get; init; }

    /// <summary>The same key never charges twice.</summary>
    public required string IdempotencyKey { get; init; }

    /// <summary>The host's invoice the charge pays.</summary>
    public string InvoiceReference { get; init; } = "";
}

/// <summary>How a charge of a stored card ended.</summary>
public sealed record StoredChargeResult(
    StoredChargeOutcome Outcome, string? TransactionId, long? AmountMinor, string? Currency)
{
    /// <summary>Where the payer must go to finish the charge, when they must.</summary>
    public string? ActionUrl { get; init; }
}

/// <summary>A charge found by its idempotency key.</summary>
public sealed record StoredChargeLookup(
    bool Found,
    StoredChargeOutcome? Outcome = null,
    string? TransactionId = null,
    long? AmountMinor = null,
    string? Currency = null,
    string? ActionUrl = null);
