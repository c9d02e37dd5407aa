/*
 * Builds each Authorize.NET request body through AuthorizeNetRequests and posts it to the one
 * endpoint picked by mode. It turns the reply into a domain value or an AuthorizeNetApiException.
 * Every public method keeps the same order: build the request, call SendAsync (status check,
 * bounded read, byte order mark strip, deserialize), check the message block with EnsureOk, then
 * check the payload for that operation. ChargeProfileAsync is the one exception: it reads the
 * transaction response before the message block. Invoice lookup joins the unsettled listing with
 * the settled batches of the last 30 days. Each listing is walked by ReadPagesAsync, which throws
 * rather than return a list it could not see whole.
 */
namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure;

using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure.Dtos;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure.Exceptions;
using Microsoft.Extensions.Logging;
using global::Hostpanel.Sdk.Plugins.Http;
using global::Hostpanel.Sdk.Plugins.Payment;

/// <summary>
/// The only class that speaks HTTP with Authorize.NET, covering exactly the things the plugin does: register a
/// customer's card at checkout, charge a saved card, refund, void, and read back a transaction. Every call travels
/// the shared <see cref="PluginHttp"/> path, which checks the final host and bounds the answer.
/// </summary>
internal sealed class AuthorizeNetApiClient : IAuthorizeNetApi
{
    /// <summary>
    /// Passed to both the send and the bounded body read in SendAsync.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Lets the DTO properties bind whatever casing the gateway's JSON keys use.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Operation names label log lines and go into every AuthorizeNetApiException, so a failure
    /// names the call that raised it.
    /// </summary>
    private const string CreatePaymentOperation = "create payment";
    private const string GetTransactionOperation = "get transaction";
    private const string ListUnsettledOperation = "list unsettled transactions";
    private const string ListBatchesOperation = "list settled batches";
    private const string ListBatchOperation = "list batch transactions";
    private const string RefundOperation = "refund";
    private const string VoidOperation = "void";
    private const string MerchantDetailsOperation = "get merchant details";
    private const string EnsureCustomerOperation = "ensure customer profile";
    private const string GetProfileOperation = "get customer profile";
    private const string MakeDefaultOperation = "make payment profile default";
    private const string DeleteProfileOperation = "delete payment profile";
    private const string ChargeOperation = "charge stored card";
    /// <summary>
    /// EnsureCustomerProfileAsync treats this first message code as not a failure, so an existing
    /// profile can be reused instead of failing.
    /// </summary>
    private const string DuplicateCustomerCode = "E00039";
    /// <summary>
    /// Compared ordinally against the transaction response code; ChargeProfileAsync sends any code
    /// other than these three to error-code classification.
    /// </summary>
    private const string ApprovedResponseCode = "1";
    private const string DeclinedResponseCode = "2";
    private const string HeldResponseCode = "4";
    /// <summary>
    /// Settled batches are asked for from now minus 30 days up to now, so a transaction settled
    /// earlier is not found by invoice.
    /// </summary>
    private const int SettledLookbackDays = 30;
    /// <summary>
    /// Per-listing page cap; ReadPagesAsync throws ListTooLong once it is passed without reaching
    /// the total.
    /// </summary>
    private const int MaxPages = 10;
    /// <summary>
    /// More settled batches than this fail the whole lookup instead of walking them all.
    /// </summary>
    private const int MaxBatches = 100;
    private const int MaxBodyBytes = 8 * 1024 * 1024;
    /// <summary>
    /// A page this long that comes without a total may have more behind it, so ReadPagesAsync
    /// treats it as unusable.
    /// </summary>
    private const int FullPageSize = AuthorizeNetRequests.PageSize;
    /// <summary>
    /// Both date bounds are formatted from UtcDateTime with the invariant culture, so the literal Z
    /// is correct.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";
    /// <summary>
    /// Read removes this prefix so the parsed bytes start at the JSON itself.
    /// </summary>
    private static ReadOnlySpan<byte> ByteOrderMark => [0xEF, 0xBB, 0xBF];

    private readonly HttpClient _http;
    private readonly PluginHttp _pluginHttp;
    /// <summary>
    /// Every request posts here, and EnsureFinalHost checks each response against it.
    /// </summary>
    private readonly Uri _api;

    private readonly AuthorizeNetCredentials _credentials;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    public AuthorizeNetApiClient(
        HttpClient http,
        AuthorizeNetMode mode,
        AuthorizeNetCredentials credentials,
        TimeProvider time,
        ILogger logger)
    {
        _http = http;
        // Built with the same TimeProvider the client keeps for the settled-batch window.
        _pluginHttp = new PluginHttp(time);
        _api = AuthorizeNetEndpoints.ApiFor(mode);
        _credentials = credentials;
        _time = time;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<string> CreateHostedPageTokenAsync(PaymentInstruction instruction, AuthorizeNetCurrency currency, CancellationToken ct)
    {
        var request = AuthorizeNetRequests.HostedPage(_credentials, instruction, currency);
        var wire = await SendAsync<AuthorizeNetHostedPageWire>(CreatePaymentOperation, request, ct);
        EnsureOk(CreatePaymentOperation, wire.Messages);
        // An OK message block with a blank token is still unusable, not an empty success.
        if (string.IsNullOrWhiteSpace(wire.Token))
        {
            throw Unusable(CreatePaymentOperation);
        }
        return wire.Token;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AuthorizeNetTransactionSummary>> FindTransactionsAsync(string invoiceNumber, CancellationToken ct)
    {
        // The unsettled list is extended in place, so its matches come before the settled ones.
        var found = await ListUnsettledAsync(invoiceNumber, ct);
        found.AddRange(await ListSettledAsync(invoiceNumber, ct));
        return found;
    }

    /// <inheritdoc />
    public async Task<AuthorizeNetTransaction> GetTransactionAsync(string transactionId, CancellationToken ct)
    {
        var request = AuthorizeNetRequests.TransactionDetails(_credentials, transactionId);
        var wire = await SendAsync<AuthorizeNetTransactionDetailsWire>(GetTransactionOperation, request, ct);
        EnsureOk(GetTransactionOperation, wire.Messages);
        return wire.Transaction?.ToDomain() ?? throw Unusable(GetTransactionOperation);
    }

    /// <inheritdoc />
    public async Task<string> RefundAsync(string transactionId, string cardLastFour, AuthorizeNetCurrency currency, long amountMinor, string refundReference, CancellationToken ct)
    {
        var request = AuthorizeNetRequests.Refund(_credentials, transactionId, cardLastFour, currency, amountMinor, refundReference);
        var wire = await SendAsync<AuthorizeNetCreateTransactionWire>(RefundOperation, request, ct);
        EnsureOk(RefundOperation, wire.Messages);
        var body = wire.TransactionResponse ?? throw Unusable(RefundOperation);
        // Two checks apply: the message block must be OK, and then the transaction response must
        // carry the approved code.
        if (!string.Equals(body.ResponseCode, ApprovedResponseCode, StringComparison.Ordinal))
        {
            throw Refused(RefundOperation, body.Errors?.FirstOrDefault()?.ErrorCode);
        }
        var refundTransactionId = body.TransId;
        // An approved refund with a missing or malformed id is still unusable, because the caller
        // is handed that id as the refund's reference.
        if (refundTransactionId is not null && AuthorizeNetReferences.IsValidTransactionId(refundTransactionId))
        {
            return refundTransactionId;
        }

        throw Unusable(RefundOperation);
    }

    /// <inheritdoc />
    public async Task<string> VoidAsync(string transactionId, CancellationToken ct)
    {
        var request = AuthorizeNetRequests.Void(_credentials, transactionId);
        var wire = await SendAsync<AuthorizeNetCreateTransactionWire>(VoidOperation, request, ct);
        EnsureOk(VoidOperation, wire.Messages);
        var body = wire.TransactionResponse ?? throw Unusable(VoidOperation);
        if (!string.Equals(body.ResponseCode, ApprovedResponseCode, StringComparison.Ordinal))
        {
            throw Refused(VoidOperation, body.Errors?.FirstOrDefault()?.ErrorCode);
        }
        // Returns the id it was given; the response's TransId is not read for a void.
        return transactionId;
    }

    /// <inheritdoc />
    public async Task<AuthorizeNetMerchantDetails> GetMerchantDetailsAsync(CancellationToken ct)
    {
        var request = AuthorizeNetRequests.MerchantDetails(_credentials);
        var wire = await SendAsync<AuthorizeNetMerchantDetailsWire>(MerchantDetailsOperation, request, ct);
        EnsureOk(MerchantDetailsOperation, wire.Messages);
        return wire.ToDomain() ?? throw Unusable(MerchantDetailsOperation);
    }

    /// <inheritdoc />
    public async Task<string> EnsureCustomerProfileAsync(string merchantCustomerId, string email, CancellationToken ct)
    {
        var request = AuthorizeNetRequests.CreateCustomerProfile(_credentials, merchantCustomerId, email);
        var wire = await SendAsync<AuthorizeNetCustomerProfileIdWire>(EnsureCustomerOperation, request, ct);
        // Only the duplicate code skips EnsureOk; any other non-OK block is refused as usual.
        if (!string.Equals(wire.Messages?.FirstCode, DuplicateCustomerCode, StringComparison.Ordinal))
        {
            EnsureOk(EnsureCustomerOperation, wire.Messages);
        }
        var profileId = wire.CustomerProfileId;
        // A duplicate answer must still carry a valid profile id, which is then returned just like
        // a newly created one; without it the call is unusable.
        if (profileId is null || !AuthorizeNetReferences.IsValidProfileId(profileId))
        {
            throw Unusable(EnsureCustomerOperation);
        }
        return profileId;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AuthorizeNetPaymentProfile>> GetPaymentProfilesAsync(string customerProfileId, CancellationToken ct)
    {
        var request = AuthorizeNetRequests.CustomerProfile(_credentials, customerProfileId);
        var wire = await SendAsync<AuthorizeNetCustomerProfileWire>(GetProfileOperation, request, ct);
        EnsureOk(GetProfileOperation, wire.Messages);
        var profile = wire.Profile ?? throw Unusable(GetProfileOperation);
        return (profile.PaymentProfiles ?? [])
            .Select(p => p.ToDomain())
            .OfType<AuthorizeNetPaymentProfile>()
            .Where(p => p.CardLastFour is not null)
            .ToList();
    }

    /// <inheritdoc />
    public async Task MakeDefaultAsync(string customerProfileId, AuthorizeNetPaymentProfile profile, CancellationToken ct)
    {
        // A profile without last four digits throws before any request is sent; the request
        // carries the id, last four and billing address together.
        var request = AuthorizeNetRequests.MakeDefaultPaymentProfile(_credentials, customerProfileId, profile.PaymentProfileId, profile.CardLastFour ?? throw Unusable(MakeDefaultOperation), profile.BillTo);
        var wire = await SendAsync<AuthorizeNetMessagesOnlyWire>(MakeDefaultOperation, request, ct);
        EnsureOk(MakeDefaultOperation, wire.Messages);
    }

    /// <inheritdoc />
    public async Task DeletePaymentProfileAsync(string customerProfileId, string paymentProfileId, CancellationToken ct)
    {
        var request = AuthorizeNetRequests.DeletePaymentProfile(_credentials, customerProfileId, paymentProfileId);
        var wire = await SendAsync<AuthorizeNetMessagesOnlyWire>(DeleteProfileOperation, request, ct);
        EnsureOk(DeleteProfileOperation, wire.Messages);
    }

    /// <inheritdoc />
    public async Task<AuthorizeNetCharge> ChargeProfileAsync(string customerProfileId, string paymentProfileId, AuthorizeNetCurrency currency, long amountMinor, string chargeReference, string description, CancellationToken ct)
    {
        var request = AuthorizeNetRequests.ChargeProfile(_credentials, customerProfileId, paymentProfileId, currency, amountMinor, chargeReference, description);
        var wire = await SendAsync<AuthorizeNetCreateTransactionWire>(ChargeOperation, request, ct);
        // EnsureOk runs only when there is no transaction response. A non-OK message block that
        // comes with a decline or hold therefore becomes a charge result, not an exception.
        var body = wire.TransactionResponse;
        if (body is null)
        {
            // With no transaction response this throws Refused for a non-OK block; if the block is
            // OK, the next line throws unusable.
            EnsureOk(ChargeOperation, wire.Messages);
            throw Unusable(ChargeOperation);
        }

        // A missing or malformed TransId becomes null; declines and holds may then carry a null
        // id.
        var transactionId = AuthorizeNetReferences.IsValidTransactionId(body.TransId) ? body.TransId : null;
        switch (body.ResponseCode)
        {
            case ApprovedResponseCode when transactionId is not null:
                return new AuthorizeNetCharge(AuthorizeNetChargeKind.Approved, transactionId);
            // Approved without a valid id is treated as unusable rather than reported as an
            // approval with no reference.
            case ApprovedResponseCode:
                throw Unusable(ChargeOperation);
            case DeclinedResponseCode:
                return new AuthorizeNetCharge(AuthorizeNetChargeKind.Declined, transactionId);
            case HeldResponseCode:
                return new AuthorizeNetCharge(AuthorizeNetChargeKind.Held, transactionId);
            default:
                // The first error code decides: a code classified as Rejected becomes a decline.
                // Any other classified code, or one not classified, goes through Refused, which
                // turns undocumented codes into unusable.
                var code = body.Errors?.FirstOrDefault()?.ErrorCode;
                return AuthorizeNetResponseCodes.TryClassify(code, out var refusal) && refusal == AuthorizeNetRefusal.Rejected
                    ? new AuthorizeNetCharge(AuthorizeNetChargeKind.Declined, transactionId)
                    : throw Refused(ChargeOperation, code);
        }
    }

    /// <summary>
    /// Each unsettled page is asked for by number, and only lines whose invoice number matches
    /// exactly are kept.
    /// </summary>
    private async Task<List<AuthorizeNetTransactionSummary>> ListUnsettledAsync(string invoiceNumber, CancellationToken ct) =>
        await ReadPagesAsync(ListUnsettledOperation, page => AuthorizeNetRequests.UnsettledTransactions(_credentials, page), invoiceNumber, ct);

    private async Task<List<AuthorizeNetTransactionSummary>> ListSettledAsync(string invoiceNumber, CancellationToken ct)
    {
        // Read once so both window bounds come from the same instant.
        var now = _time.GetUtcNow();
        var batchesRequest = AuthorizeNetRequests.SettledBatches(
            _credentials,
            now.AddDays(-SettledLookbackDays).UtcDateTime.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture),
            now.UtcDateTime.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture));
        var wire = await SendAsync<AuthorizeNetBatchListWire>(ListBatchesOperation, batchesRequest, ct);
        EnsureOk(ListBatchesOperation, wire.Messages);
        // A missing batch list means no batches, not a failure.
        var batches = wire.BatchList ?? [];
        if (batches.Count > MaxBatches)
        {
            throw new AuthorizeNetApiException(ListBatchesOperation, AuthorizeNetFailureKind.ListTooLong, HttpStatusCode.OK, null, null);
        }

        var found = new List<AuthorizeNetTransactionSummary>();
        foreach (var batch in batches)
        {
            var batchId = batch.BatchId;
            // A batch without an id cannot be listed, so the whole lookup fails instead of
            // skipping it.
            if (string.IsNullOrWhiteSpace(batchId))
            {
                throw Unusable(ListBatchesOperation);
            }
            found.AddRange(await ReadPagesAsync(ListBatchOperation, page => AuthorizeNetRequests.BatchTransactions(_credentials, batchId, page), invoiceNumber, ct));
        }
        return found;
    }

    /// <summary>
    /// Walks a paginated listing, capping the pages, and asserts it saw everything the gateway said existed. A page
    /// that errors mid-walk throws; a walk that outruns the page cap throws — never a partial list.
    /// </summary>
    private async Task<List<AuthorizeNetTransactionSummary>> ReadPagesAsync(string operation, Func<int, string> requestForPage, string invoiceNumber, CancellationToken ct)
    {
        var found = new List<AuthorizeNetTransactionSummary>();
        // Counts every line received, not only the invoice matches, so it can be compared with the
        // gateway's total.
        long seen = 0;
        for (var page = 1; page <= MaxPages; page++)
        {
            // Pages are numbered from 1 and requested one at a time, each through the full send
            // and EnsureOk path.
            var wire = await SendAsync<AuthorizeNetTransactionListWire>(operation, requestForPage(page), ct);
            EnsureOk(operation, wire.Messages);
            var lines = wire.Transactions ?? [];
            seen += lines.Count;
            found.AddRange(
                from line in lines
                where string.Equals(line.InvoiceNumber, invoiceNumber, StringComparison.Ordinal)
                select line.ToDomain());
            // An absent total at a full page hid part of the answer; a walk that ran out of pages before seeing the
            // whole count is incomplete, not finished.
            var totalNumInResultSet = wire.TotalNumInResultSet
                ?? (lines.Count >= FullPageSize ? throw Unusable(operation) : seen);
            // Say the total is 25 and pages come back with 10, 10 and 5 lines: seen goes 10, 20,
            // 25, and the third page returns. A short page with no total sets the total to seen,
            // so it returns at once.
            if (seen >= totalNumInResultSet)
            {
                return found;
            }
            // An empty page before the total is reached would loop without progress, so it is
            // unusable.
            if (lines.Count == 0)
            {
                throw Unusable(operation);
            }
        }
        // Reached only when the MaxPages pages ran out before seen met the total.
        throw new AuthorizeNetApiException(operation, AuthorizeNetFailureKind.ListTooLong, HttpStatusCode.OK, null, null);
    }

    /// <summary>Maps a failure of the shared send path onto this plugin's typed failure, keeping its kind.</summary>
    private async Task<T> SendAsync<T>(string operation, string jsonBody, CancellationToken ct)
        where T : class
    {
        // All operations share one POST endpoint; the JSON body alone tells them apart.
        using var request = new HttpRequestMessage(HttpMethod.Post, _api)
        {
            Content = new StringContent(jsonBody, Encoding.UTF8, "application/json"),
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        try
        {
            using var response = await _pluginHttp.SendAsync(_http, request, RequestTimeout, ct);
            // The final host is checked before the status or body is looked at.
            PluginHttp.EnsureFinalHost(response, _api);
            // Any status other than 200, including other 2xx codes, is a failure; only the status
            // number is logged, not the body.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                _logger.LogWarning("Authorize.Net {Operation} answered HTTP {Status}", operation, (int)response.StatusCode);
                throw new AuthorizeNetApiException(operation, AuthorizeNetFailureKind.HttpStatus, response.StatusCode, null, null);
            }
            // The body is read up to MaxBodyBytes before any parsing.
            var bytes = await _pluginHttp.ReadBoundedAsync(response, MaxBodyBytes, RequestTimeout, ct);
            return Read<T>(bytes, operation);
        }
        catch (PluginHttpException failure)
        {
            // Only the fault is logged. The status is null because no usable response exists.
            _logger.LogWarning("Authorize.Net {Operation} did not complete: {Fault}", operation, failure.Fault);
            throw new AuthorizeNetApiException(operation, KindOf(failure.Fault), null, null, null);
        }
    }

    /// <summary>
    /// Any fault other than unusable answer or timeout maps to Unreachable.
    /// </summary>
    private static AuthorizeNetFailureKind KindOf(global::Hostpanel.Sdk.Plugins.Enums.PluginHttpFault fault) => fault switch
    {
        global::Hostpanel.Sdk.Plugins.Enums.PluginHttpFault.UnusableAnswer => AuthorizeNetFailureKind.UnusableAnswer,
        global::Hostpanel.Sdk.Plugins.Enums.PluginHttpFault.TimedOut => AuthorizeNetFailureKind.TimedOut,
        _ => AuthorizeNetFailureKind.Unreachable,
    };

    /// <summary>
    /// Carries status OK because the HTTP exchange succeeded and only the content could not be
    /// used.
    /// </summary>
    private static AuthorizeNetApiException Unusable(string operation) =>
        new(operation, AuthorizeNetFailureKind.UnusableAnswer, HttpStatusCode.OK, null, null);

    /// <summary>
    /// Gateway refusal may be logged, but the response text never is: it can carry details the merchant account polices.
    /// </summary>
    private AuthorizeNetApiException Refused(string operation, string? code)
    {
        // An unclassified code becomes unusable; the code and refusal kind are kept on the
        // exception only when classified.
        if (!AuthorizeNetResponseCodes.TryClassify(code, out var refusal))
        {
            _logger.LogWarning("Authorize.Net {Operation} was refused with a code that is not documented", operation);
            return Unusable(operation);
        }

        _logger.LogWarning("Authorize.Net {Operation} was refused: {Refusal}", operation, refusal);
        return new AuthorizeNetApiException(operation, AuthorizeNetFailureKind.Refused, HttpStatusCode.OK, code, refusal);
    }

    private static T Read<T>(byte[] bytes, string operation)
        where T : class
    {
        var body = (ReadOnlySpan<byte>)bytes;
        if (body.StartsWith(ByteOrderMark))
        {
            body = body[ByteOrderMark.Length..];
        }

        try
        {
            // A JSON literal null and malformed JSON both become unusable, so callers always get a
            // non-null DTO.
            return JsonSerializer.Deserialize<T>(body, JsonOptions) ?? throw Unusable(operation);
        }
        catch (JsonException)
        {
            throw Unusable(operation);
        }
    }

    private void EnsureOk(string operation, AuthorizeNetMessagesWire? messages)
    {
        // A missing message block is unusable; a non-OK one is refused using its first code.
        if (messages is null)
        {
            throw Unusable(operation);
        }
        if (!messages.IsOk)
        {
            throw Refused(operation, messages.FirstCode);
        }
    }
}
