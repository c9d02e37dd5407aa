using System.Net.Http;
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Lifecycle;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure.Exceptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Application;

/// <summary>
/// Adapts Authorize.Net to the host's payment operations: hosted payment pages and their status,
/// refunds and voids, cards saved while paying, webhooks and a connection status report.
/// </summary>
public sealed class AuthorizeNetPaymentGateway : PaymentGatewayBase, IPaymentPlugin,
    IStoredCredentialPlugin, IPluginStatus, IPluginEndpoints
{
    public const string PluginId = "authorizenet";

    private const string SandboxModeName = "sandbox";
    private const string ProductionModeName = "production";

    private readonly ILogger<AuthorizeNetPaymentGateway> _logger;
    private readonly HttpClient _http;
    private readonly TimeProvider _time;
    private readonly AuthorizeNetTransactionLedger _ledger;

    public AuthorizeNetPaymentGateway(IConfiguration configuration,
        ILogger<AuthorizeNetPaymentGateway> logger, IHttpClientFactory httpClientFactory,
        IPluginStore store)
        : this(configuration, logger, httpClientFactory.CreateClient(PluginId),
            store, TimeProvider.System)
    {
    }

    /// <summary>
    /// Takes the HttpClient and TimeProvider directly. The public constructor passes the factory's
    /// client named by PluginId and the system clock.
    /// </summary>
    internal AuthorizeNetPaymentGateway(IConfiguration configuration,
        ILogger<AuthorizeNetPaymentGateway> logger, HttpClient httpClient,
        IPluginStore store, TimeProvider time)
        : base(PluginId, configuration, logger)
    {
        _logger = logger;
        _http = httpClient;
        _time = time;
        _ledger = new AuthorizeNetTransactionLedger(store);
    }

    /// <summary>
    /// The code of the configured account currency. Reading it throws when the currency setting
    /// is missing or is not a currency Authorize.Net charges in.
    /// </summary>
    public string? CurrencyCode => ConfiguredCurrency().Numeric;

    public async Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);

        // The order number becomes the payment reference, and later calls accept only references
        // passing this same check in RequireReference.
        if (!AuthorizeNetReferences.IsValidReference(instruction.OrderNumber))
        {
            throw new ArgumentException(
                "The order number must be one to twenty letters, digits, dots, hyphens or underscores.",
                nameof(instruction));
        }

        if (!Uri.TryCreate(instruction.ReturnUrl, UriKind.Absolute, out var returnUri)
            || returnUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("The return URL must be an absolute https address.", nameof(instruction));
        }

        // The mode is read once, so the token and the hosted form both target the same
        // environment.
        var mode = ConfiguredMode();
        var client = CreateClient(mode);

        var token = await client.CreateHostedPageTokenAsync(instruction, ConfiguredCurrency(), ct);
        var form = AuthorizeNetHostedPages.FormFor(mode, token);

        // The order number is the reference the payment's answer is later looked up by.
        return new PaymentSession(instruction.OrderNumber, form.Action, form);
    }

    public async Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct)
    {
        var reference = RequireReference(gatewayOrderId);
        var currency = ConfiguredCurrency();
        var client = CreateClient();

        // The ledger lookup is kept in its own variable. A remembered transaction is the only case
        // that may be reported as reversed, and a searched one is the only case written to the
        // ledger.
        var remembered = await _ledger.FindAsync(reference, ct);
        var transactionId = remembered;
        if (transactionId is null)
        {
            var match = AuthorizeNetMatches.Choose(await client.FindTransactionsAsync(reference, ct), reference);
            // A search that finds no paid charge reports Declined as Cancelled and everything else
            // as Pending, including a paid match without a transaction ID.
            if (match.Kind != AuthorizeNetStatusKind.Paid || match.TransactionId is null)
            {
                return new GatewayPaymentStatus(
                    match.Kind == AuthorizeNetStatusKind.Declined
                        ? GatewayPaymentState.Cancelled
                        : GatewayPaymentState.Pending,
                    StatusNote: match.RawStatus);
            }

            transactionId = match.TransactionId;
        }

        var transaction = await client.GetTransactionAsync(transactionId, ct);

        var mapped = AuthorizeNetStatusMapper.Map(transaction, transactionId, reference, currency, _logger);

        if (mapped.State == GatewayPaymentState.Paid)
        {
            // The ledger keeps the transaction, so later status checks and refunds need not
            // search for it again.
            if (remembered is null)
                await _ledger.RememberAsync(reference, transactionId, ct);

            var saved = await FindSavedMethodAsync(client, transaction, ct);
            return mapped with { SavedMethod = saved };
        }

        // A payment already seen as paid that Authorize.Net has since reversed is reported as
        // such, unless the reversal is this plugin's own void made for a refund.
        var reversed = remembered is not null
            && await IsReversedAsync(transaction, transactionId, reference, ct);

        return reversed
            ? new GatewayPaymentStatus(GatewayPaymentState.Refunded, StatusNote: transaction.Status)
            : mapped;
    }

    private async Task<bool> IsReversedAsync(
        AuthorizeNetTransaction transaction, string transactionId, string reference, CancellationToken ct)
        => transaction.IsFor(transactionId, reference)
            && AuthorizeNetStatuses.IsReversal(transaction.Status)
            && !await _ledger.WasVoidedByRefundAsync(reference, ct);

    /// <summary>
    /// The card a payment saved to the payer's profile, when the transaction names one. Returns
    /// null when it names none or the profile cannot be read.
    /// </summary>
    private async Task<SavedMethod?> FindSavedMethodAsync(
        IAuthorizeNetApi client, AuthorizeNetTransaction transaction, CancellationToken ct)
    {
        // Profile IDs are checked for form before being sent to Authorize.Net; a missing or
        // malformed one means no saved card.
        if (transaction.CustomerProfileId is null
            || transaction.PaymentProfileId is null
            || !AuthorizeNetReferences.IsValidProfileId(transaction.CustomerProfileId)
            || !AuthorizeNetReferences.IsValidProfileId(transaction.PaymentProfileId))
        {
            return null;
        }

        try
        {
            var profiles = await client.GetPaymentProfilesAsync(transaction.CustomerProfileId, ct);

            var profile = profiles.FirstOrDefault(
                p => p.PaymentProfileId == transaction.PaymentProfileId);

            return profile is null
                ? null
                : new SavedMethod(profile.PaymentProfileId, profile.CardType,
                    profile.CardLastFour, 0, 0, profile.IsDefault);
        }
        catch (AuthorizeNetApiException ex)
        {
            // The payment itself stands; the saved card is simply not offered this time.
            _logger.LogWarning(
                "The card saved by a payment could not be read ({Kind}, {Code})", ex.Kind, ex.Code);

            return null;
        }
    }

    /// <summary>
    /// Refunds the given amount of a payment under a new refund identifier, with nothing
    /// refunded before.
    /// </summary>
    public Task<string> RefundAsync(string gatewayOrderId, long amountMinor, CancellationToken ct)
        => RefundAsync(
            new RefundInstruction(
                gatewayOrderId,
                amountMinor,
                Guid.NewGuid().ToString("N"),
                0),
            ct);

    /// <summary>
    /// Refunds the amount asked for, checked against the amount of the charge Authorize.Net
    /// reports less what the host has already refunded. A refund made earlier under the same
    /// refund identifier is returned instead of being made again. A charge that has not settled
    /// yet can only be voided, and only when all of it is asked for.
    /// </summary>
    public async Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        ArgumentException.ThrowIfNullOrWhiteSpace(instruction.RefundId);
        ArgumentOutOfRangeException.ThrowIfNegative(instruction.AlreadyRefundedMinor);

        if (instruction.AmountMinor <= 0)
            throw new ArgumentOutOfRangeException(nameof(instruction), instruction.AmountMinor,
                "A refund amount must be positive.");

        var reference = RequireReference(instruction.GatewayOrderId);
        var currency = ConfiguredCurrency();
        var client = CreateClient();

        var refundReference = AuthorizeNetReferences.ForRefund(instruction.RefundId);
        // This lookup runs before any amount check, so a retried refund returns the refund
        // transaction already made under this refund identifier rather than being checked or made
        // again.
        var earlier = await FindEarlierRefundAsync(client, refundReference, ct);
        if (earlier is not null)
            return earlier;

        var transactionId = await FindCapturedTransactionAsync(
            client, reference, instruction.TransactionId, ct);
        var transaction = await client.GetTransactionAsync(transactionId, ct);

        // Authorize.Net's answer must be for this transaction and reference before any money is
        // moved against it.
        if (!transaction.IsFor(transactionId, reference))
            throw new InvalidOperationException(
                "Authorize.Net: the answer is not for the payment that was asked for, so it cannot be refunded.");

        var paid = AuthorizeNetCurrencies.ToMinor(transaction.Amount, currency)
            ?? throw new InvalidOperationException(
                "Authorize.Net: the amount of the payment cannot be read, so it cannot be refunded.");

        // Worked example: paid 5000, already refunded 2000 and asked 3500 gives 3000 < 3500, so
        // this throws; asked 3000 passes.
        if (paid - instruction.AlreadyRefundedMinor < instruction.AmountMinor)
            throw new InvalidOperationException(
                "Authorize.Net: the refund would be more than the payment still holds.");

        // A void removes the whole charge, so it only stands in for a refund of all of it.
        var fullNow = instruction.AlreadyRefundedMinor == 0
            && instruction.AmountMinor == paid;

        // Any other status, or a partial amount on an unsettled or voided charge, ends at the
        // throw after the switch.
        switch (AuthorizeNetStatuses.Parse(transaction.Status))
        {
            case AuthorizeNetTransactionStatus.SettledSuccessfully:
                {
                    // A settled charge is refunded against the card it was made with.
                    var lastFour = transaction.CardLastFour
                        ?? throw new InvalidOperationException(
                            "Authorize.Net: the payment was not paid by card, so this plugin cannot refund it.");

                    return await client.RefundAsync(
                        transactionId, lastFour, currency, instruction.AmountMinor,
                        refundReference, ct);
                }
            case AuthorizeNetTransactionStatus.CapturedPendingSettlement:
                // A charge that has not settled yet cannot be refunded, but it can be voided
                // when all of it is asked for.
                if (fullNow)
                {
                    // Marked first, so the status check does not report this void as a
                    // reversal, even when the call times out after the gateway accepted it.
                    await _ledger.MarkVoidedByRefundAsync(reference, ct);
                    return await client.VoidAsync(transactionId, ct);
                }
                break;
            // The charge's own transaction ID is returned here, because a void creates no new
            // refund transaction.
            case AuthorizeNetTransactionStatus.Voided:
                // An earlier attempt already voided this payment: there is nothing left to
                // take back, and all of it is asked for.
                if (fullNow)
                    return transactionId;
                break;
        }

        throw new InvalidOperationException(
            "Authorize.Net: the payment has not settled yet, so only a full refund can be made until it does.");
    }

    public async Task<CredentialCustomerResult> EnsureCustomerAsync(CredentialCustomerContext context, CancellationToken ct)
        => await StoredCards().EnsureCustomerAsync(context, ct);

    public Task<SaveMethodSession> BeginSaveMethodAsync(SaveMethodContext context, CancellationToken ct)
        => throw new NotSupportedException(
            "Authorize.Net: a card is saved while the payer pays an invoice; it cannot be added on its own yet.");

    /// <summary>
    /// Always reports nothing saved, since BeginSaveMethodAsync never starts a session.
    /// </summary>
    public Task<SavedMethodResult> CompleteSaveMethodAsync(string sessionId, CancellationToken ct)
        => Task.FromResult(new SavedMethodResult(false, null));

    public async Task<StoredChargeResult> ChargeAsync(StoredChargeInstruction instruction, CancellationToken ct)
        => await StoredCards().ChargeAsync(instruction, ct);

    public async Task<StoredChargeLookup> FindChargeAsync(string customerRef, string idempotencyKey, CancellationToken ct)
        => await StoredCards().FindChargeAsync(customerRef, idempotencyKey, ct);

    public async Task<IReadOnlyList<SavedMethod>> ListMethodsAsync(string customerRef, CancellationToken ct)
        => await StoredCards().ListMethodsAsync(customerRef, ct);

    public async Task SetDefaultMethodAsync(string customerRef, string methodRef, CancellationToken ct)
        => await StoredCards().SetDefaultAsync(customerRef, methodRef, ct);

    public async Task RemoveMethodAsync(string customerRef, string methodRef, CancellationToken ct)
        => await StoredCards().RemoveAsync(customerRef, methodRef, ct);

    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);

        // The endpoint is built for each call with the current signature key, which is null when
        // the mode or key is unset. It receives CreateClient as a factory, so credentials are read
        // only when the endpoint needs the API.
        var endpoint = new AuthorizeNetWebhookEndpoint(ConfiguredSignatureKey(), CreateClient, _logger);

        try
        {
            return await endpoint.HandleAsync(call, ct);
        }
        catch (AuthorizeNetApiException ex)
        {
            _logger.LogWarning(
                "An Authorize.Net webhook could not be acted on: the transaction could not be read ({Kind}, {Code})",
                ex.Kind, ex.Code);

            return AuthorizeNetWebhookEndpoint.Unavailable();
        }
        catch (InvalidOperationException)
        {
            _logger.LogWarning("An Authorize.Net webhook could not be acted on: the credentials are not usable");

            return AuthorizeNetWebhookEndpoint.Unavailable();
        }
    }

    public async Task<PluginStatusReport> GetStatusAsync(CancellationToken ct)
    {
        AuthorizeNetMode mode;
        AuthorizeNetCurrency currency;
        IAuthorizeNetApi client;
        try
        {
            // Settings errors become an Unhealthy report whose message names the setting, rather
            // than an exception.
            mode = ConfiguredMode();
            currency = ConfiguredCurrency();
            client = CreateClient(mode);
        }
        catch (InvalidOperationException ex)
        {
            return new PluginStatusReport(PluginHealth.Unhealthy, ex.Message);
        }

        try
        {
            return AuthorizeNetConnectionReports.For(mode, currency, await client.GetMerchantDetailsAsync(ct));
        }
        catch (AuthorizeNetApiException ex) when (ex.Refusal == AuthorizeNetRefusal.Credentials)
        {
            return new PluginStatusReport(PluginHealth.Unhealthy,
                $"Authorize.Net refused the credentials for the {mode} environment.");
        }
        catch (AuthorizeNetApiException ex)
        {
            return new PluginStatusReport(PluginHealth.Unhealthy,
                "Authorize.Net could not be asked: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the refund transaction Authorize.Net already made under this refund's reference,
    /// so a retried refund is not made a second time.
    /// </summary>
    private static async Task<string?> FindEarlierRefundAsync(
        IAuthorizeNetApi client, string refundReference, CancellationToken ct)
    {
        var transactions = await client.FindTransactionsAsync(refundReference, ct);

        // Search results may hold other transactions. Only an exact, case-sensitive invoice match
        // of refund kind with a well-formed ID counts as the earlier refund.
        return transactions.FirstOrDefault(t =>
            string.Equals(t.InvoiceNumber, refundReference, StringComparison.Ordinal)
            && AuthorizeNetStatuses.Classify(t.Status) == AuthorizeNetStatusKind.Refund
            && AuthorizeNetReferences.IsValidTransactionId(t.TransactionId))?.TransactionId;
    }

    /// <summary>
    /// Returns the transaction ID of the paid charge: the one the host supplies when it is valid,
    /// else the one the ledger remembers for this reference, else the paid transaction found by
    /// searching Authorize.Net for the reference.
    /// </summary>
    private async Task<string> FindCapturedTransactionAsync(
        IAuthorizeNetApi client, string reference, string? hostTransactionId,
        CancellationToken ct)
    {
        // A host-supplied ID is used only when well-formed; otherwise the ledger and then a search
        // by reference decide.
        if (hostTransactionId is not null
            && AuthorizeNetReferences.IsValidTransactionId(hostTransactionId))
        {
            return hostTransactionId;
        }

        var remembered = await _ledger.FindAsync(reference, ct);
        if (remembered is not null)
            return remembered;

        var match = AuthorizeNetMatches.Choose(
            await client.FindTransactionsAsync(reference, ct), reference);

        return match.Kind == AuthorizeNetStatusKind.Paid && match.TransactionId is not null
            ? match.TransactionId
            : throw new InvalidOperationException(
                "Authorize.Net: the payment is not paid, so it cannot be refunded.");
    }

    private static string RequireReference(string gatewayOrderId)
    {
        if (!AuthorizeNetReferences.IsValidReference(gatewayOrderId))
        {
            throw new ArgumentException(
                "The gateway order id is not a payment reference of this plugin.",
                nameof(gatewayOrderId));
        }

        return gatewayOrderId;
    }

    /// <summary>
    /// A new client and currency are read on every stored-card call, so settings changes apply at
    /// once and missing settings throw there.
    /// </summary>
    private AuthorizeNetStoredCards StoredCards() => new(CreateClient(), ConfiguredCurrency());

    private IAuthorizeNetApi CreateClient() => CreateClient(ConfiguredMode());

    private IAuthorizeNetApi CreateClient(AuthorizeNetMode mode)
    {
        // Each mode reads its own pair of settings, so sandbox and production credentials are
        // never mixed.
        var (loginKey, transactionKey) = mode == AuthorizeNetMode.Sandbox
            ? (AuthorizeNetConfigKeys.SandboxLoginId, AuthorizeNetConfigKeys.SandboxTransactionKey)
            : (AuthorizeNetConfigKeys.ProductionLoginId, AuthorizeNetConfigKeys.ProductionTransactionKey);

        var credentials = new AuthorizeNetCredentials(
            RequiredSetting(loginKey),
            RequiredSetting(transactionKey));

        return new AuthorizeNetApiClient(_http, mode, credentials, _time, _logger);
    }

    private string? ConfiguredSignatureKey()
    {
        AuthorizeNetMode mode;
        try
        {
            mode = ConfiguredMode();
        }
        catch (InvalidOperationException)
        {
            return null;
        }

        var key = mode == AuthorizeNetMode.Sandbox ? AuthorizeNetConfigKeys.SandboxSignatureKey : AuthorizeNetConfigKeys.ProductionSignatureKey;
        // The signature key is optional: unset, empty or blank gives null.
        var value = GetConfig(key)?.Trim();

        return string.IsNullOrEmpty(value) ? null : value;
    }

    private string RequiredSetting(string key)
    {
        var value = GetConfig(key)?.Trim();
        if (!string.IsNullOrEmpty(value))
            return value;

        throw new InvalidOperationException($"Authorize.Net: '{key}' setting is required.");
    }

    private AuthorizeNetMode ConfiguredMode()
    {
        // Mode matching trims and ignores case, so " Sandbox " selects sandbox; unset or anything
        // else throws.
        return GetConfig(AuthorizeNetConfigKeys.Mode)?.Trim().ToLowerInvariant() switch
        {
            SandboxModeName => AuthorizeNetMode.Sandbox,
            ProductionModeName => AuthorizeNetMode.Production,
            _ => throw new InvalidOperationException("Authorize.Net: the 'mode' setting must be 'sandbox' or 'production'."),
        };
    }

    private AuthorizeNetCurrency ConfiguredCurrency()
    {
        var alpha = RequiredSetting(AuthorizeNetConfigKeys.Currency);

        // A currency code that AuthorizeNetCurrencies does not know makes every operation needing
        // the currency throw.
        return AuthorizeNetCurrencies.FromAlpha(alpha)
            ?? throw new InvalidOperationException($"Authorize.Net: '{alpha}' is not a currency Authorize.Net charges in.");
    }
}
