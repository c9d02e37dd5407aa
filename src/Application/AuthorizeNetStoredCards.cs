using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure.Exceptions;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Application;

/// <summary>
/// Holds a client's card where the card surface asks: mints the client's profile,
/// keeps their cards in it, charges the default one, and reads a charge back.
/// </summary>
/// <remarks>
/// <para>
/// A client is one customer profile holding many payment profiles, one a default.
/// A charge runs against a payment profile with the invoice number set to a
/// reference derived from the idempotency key, so reading the transactions back
/// by that number finds a charge that already ran. Reading a charge back is how
/// a replay is recognised.
/// </para>
/// <para>
/// The methods that take a <c>customerRef</c> or a <c>methodRef</c> carry the id
/// this plugin minted and nothing else. Whether the host handed one of its own is
/// the caller's question and is asked before a method is called.
/// </para>
/// </remarks>
internal sealed class AuthorizeNetStoredCards
{
    private readonly IAuthorizeNetApi _client;
    private readonly AuthorizeNetCurrency _currency;

    public AuthorizeNetStoredCards(IAuthorizeNetApi client, AuthorizeNetCurrency currency)
    {
        _client = client;
        _currency = currency;
    }

    public async Task<CredentialCustomerResult> EnsureCustomerAsync(
        CredentialCustomerContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The merchant customer id is derived from the host's client reference, so the same client
        // reference always yields the same merchant customer id.
        var merchantCustomerId = AuthorizeNetReferences.ForCustomer(context.ClientReference);
        var profileId = await _client.EnsureCustomerProfileAsync(
            merchantCustomerId, context.Email, ct);
        return new CredentialCustomerResult(profileId);
    }

    public async Task<IReadOnlyList<SavedMethod>> ListMethodsAsync(string customerRef, CancellationToken ct)
    {
        var profiles = await ReadProfilesAsync(
            RequireProfileId(customerRef, nameof(customerRef)), ct);
        return profiles
            .Select(p => new SavedMethod(
                p.PaymentProfileId, p.CardType, p.CardLastFour, 0, 0, p.IsDefault))
            .ToList();
    }

    public async Task SetDefaultAsync(string customerRef, string methodRef, CancellationToken ct)
    {
        var customerProfileId = RequireProfileId(customerRef, nameof(customerRef));
        var paymentProfileId = RequireProfileId(methodRef, nameof(methodRef));
        var profiles = await ReadProfilesAsync(customerProfileId, ct);
        // The card is looked up among this customer's own payment profiles first. An id that is
        // not among them is refused here and never sent to the gateway as the default.
        var method = profiles.FirstOrDefault(p => p.PaymentProfileId == paymentProfileId)
            ?? throw new InvalidOperationException(
                "Authorize.Net: the customer holds no such card.");
        await _client.MakeDefaultAsync(customerProfileId, method, ct);
    }

    public async Task RemoveAsync(string customerRef, string methodRef, CancellationToken ct)
    {
        var customerProfileId = RequireProfileId(customerRef, nameof(customerRef));
        var paymentProfileId = RequireProfileId(methodRef, nameof(methodRef));
        try
        {
            await _client.DeletePaymentProfileAsync(
                customerProfileId, paymentProfileId, ct);
        }
        catch (AuthorizeNetApiException exception)
            when (exception.Refusal is AuthorizeNetRefusal.NotFound)
        {
            // Already gone. Removal is idempotent, and a card the host had
            // in mind is either removed or was never here.
        }
    }

    public async Task<StoredChargeResult> ChargeAsync(
        StoredChargeInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        var customerProfileId = RequireProfileId(
            instruction.CustomerRef, nameof(instruction));
        var paymentProfileId = RequireProfileId(
            instruction.MethodRef, nameof(instruction));
        // A zero or negative amount is refused before any request is made.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(
            instruction.AmountMinor, $"{nameof(instruction)}.{nameof(instruction.AmountMinor)}");
        // The currency is compared as the numeric code, ordinally. This plugin charges in exactly
        // one currency, and any other is refused rather than converted.
        if (!string.Equals(instruction.Currency, _currency.Numeric, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The currency is not the one this plugin charges in.", nameof(instruction));
        }

        // The same idempotency key always yields the same reference. The lookup below and the
        // invoice number on the charge rely on that.
        var reference = AuthorizeNetReferences.ForCharge(instruction.IdempotencyKey);

        // A charge that already ran is recognised by reading our own reference
        // back before it is tried again.
        var existing = await FindByReferenceAsync(reference, ct);
        // A charge that is found is returned as it stands, even when it is declined or pending, so
        // a replay with the same key never reaches the charge call.
        if (existing is not null)
        {
            return existing;
        }

        // The reference goes out as the invoice number, and that number is what
        // FindByReferenceAsync searches for later.
        var charge = await _client.ChargeProfileAsync(
            customerProfileId,
            paymentProfileId,
            _currency,
            instruction.AmountMinor,
            reference,
            instruction.InvoiceReference,
            ct);

        // Held maps to pending with no amount, and only an approved charge reports an amount. A
        // kind outside these three throws rather than being read as one of them.
        return charge.Kind switch
        {
            AuthorizeNetChargeKind.Approved => Result(
                StoredChargeOutcome.Charged, charge.TransactionId, instruction.AmountMinor),
            AuthorizeNetChargeKind.Held => Result(
                StoredChargeOutcome.Pending, charge.TransactionId),
            AuthorizeNetChargeKind.Declined => Result(
                StoredChargeOutcome.Declined, charge.TransactionId),
            _ => throw new InvalidOperationException(
                "Authorize.Net: the charge ended in a way this plugin does not know."),
        };
    }

    public async Task<StoredChargeLookup> FindChargeAsync(
        string customerRef, string idempotencyKey, CancellationToken ct)
    {
        // The charge is read by our own reference alone. The customer id still
        // has to be one of this plugin's.
        RequireProfileId(customerRef, nameof(customerRef));
        var charge = await FindByReferenceAsync(
            AuthorizeNetReferences.ForCharge(idempotencyKey), ct);
        return charge is null
            ? new StoredChargeLookup(false)
            : new StoredChargeLookup(
                true, charge.Outcome, charge.TransactionId, charge.AmountMinor, charge.Currency, charge.ActionUrl);
    }

    private StoredChargeResult Result(
        StoredChargeOutcome outcome, string? transactionId, long? amountMinor = null)
    {
        // The currency is set only alongside an amount, so a result never carries one without the
        // other.
        return new StoredChargeResult(
            outcome,
            transactionId,
            amountMinor,
            amountMinor is null ? null : _currency.Numeric);
    }

    /// <summary>
    /// The charge the transaction list holds under <paramref name="reference"/>,
    /// or nothing when it holds none.
    /// </summary>
    /// <remarks>
    /// Authorize.Net keeps the invoice number it was given, which is what makes
    /// the reference searchable here at all.
    /// </remarks>
    private async Task<StoredChargeResult?> FindByReferenceAsync(
        string reference, CancellationToken ct)
    {
        // The search result only counts once an entry carries exactly this invoice number, as
        // checked below.
        var summaries = await _client.FindTransactionsAsync(reference, ct);

        // Only a transaction that carries this very reference means the charge ran.
        if (!summaries.Any(t =>
                string.Equals(t.InvoiceNumber, reference, StringComparison.Ordinal)))
        {
            return null;
        }

        // Choose decides which summary stands for the charge, and its Kind alone picks the branch
        // below.
        var matched = AuthorizeNetMatches.Choose(summaries, reference);
        switch (matched.Kind)
        {
            case AuthorizeNetStatusKind.Paid:
                {
                    // A paid summary with no transaction id cannot be read back, so it is reported
                    // as pending with no id.
                    var transactionId = matched.TransactionId;
                    if (transactionId is not null)
                    {
                        var transaction = await _client.GetTransactionAsync(transactionId, ct);
                        // Charged needs the full transaction to match both the id and the
                        // reference, and its amount to read in this plugin's currency. Otherwise
                        // the charge stays pending, with the id kept.
                        long? settled = transaction.IsFor(transactionId, reference)
                            ? AuthorizeNetCurrencies.ToMinor(transaction.Amount, _currency)
                            : null;
                        return settled is { } amount
                            ? Result(StoredChargeOutcome.Charged, transactionId, amount)
                            : Result(StoredChargeOutcome.Pending, transactionId);
                    }

                    return Result(StoredChargeOutcome.Pending, null);
                }

            case AuthorizeNetStatusKind.Declined:
                // Neither declined nor any other state carries a transaction id out of this
                // lookup.
                return Result(StoredChargeOutcome.Declined, null);

            default:
                return Result(StoredChargeOutcome.Pending, null);
        }
    }

    /// <summary>
    /// <paramref name="customerProfileId"/> read as the payment profiles it holds,
    /// the empty answer when it holds none.
    /// </summary>
    /// <remarks>
    /// An unknown profile is the client without a card, which is the same empty
    /// answer as a profile with none in it rather than a failure to state. Any
    /// other refusal is the gateway declining and is left to raise. A malformed
    /// id is refused before a request, so it never reads as an empty answer.
    /// </remarks>
    private async Task<IReadOnlyList<AuthorizeNetPaymentProfile>> ReadProfilesAsync(
        string customerProfileId, CancellationToken ct)
    {
        try
        {
            return await _client.GetPaymentProfilesAsync(customerProfileId, ct);
        }
        catch (AuthorizeNetApiException exception)
            when (exception.Refusal is AuthorizeNetRefusal.NotFound)
        {
            return Array.Empty<AuthorizeNetPaymentProfile>();
        }
    }

    /// <summary>
    /// <paramref name="reference"/> carried unchanged when it is an id Authorize.Net
    /// minted, refused otherwise before it is put in a path.
    /// </summary>
    private static string RequireProfileId(string reference, string parameterName)
    {
        // A null or malformed reference throws ArgumentException naming the parameter. ChargeAsync
        // passes the whole instruction as that name.
        if (reference is null || !AuthorizeNetReferences.IsValidProfileId(reference))
        {
            throw new ArgumentException(
                "The reference is not a profile id of this plugin.", parameterName);
        }

        return reference;
    }
}
