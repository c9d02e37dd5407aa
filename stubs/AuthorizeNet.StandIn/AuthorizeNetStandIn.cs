// Stand-in for Authorize.Net's API, which can't be reached from here. It is not Authorize.Net: it
// keeps one merchant account in memory and answers the requests the plug-in sends, computing every
// answer from what it was sent. The one rule for cards: a card number ending in 0002 declines. As
// on Authorize.Net, a card update keeps the billing details it carries and clears what it leaves out.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace AuthorizeNet.StandIn;

/// <summary>
/// Answers in-process the JSON POSTs that an HttpClient built on it sends to either of
/// Authorize.Net's API addresses, so nothing leaves the machine. Its public methods are what the
/// payer (<see cref="Checkout"/>) and the bank (<see cref="Settle"/>, <see cref="Return"/>) do, and
/// <see cref="TakeNotifications"/> hands over the signed webhook deliveries it queued.
/// </summary>
public sealed class AuthorizeNetStandIn : HttpMessageHandler
{
    /// <summary>A card number ending in this declines; every other card pays.</summary>
    public const string DecliningCardSuffix = "0002";

    private const string Captured = "capturedPendingSettlement";
    private const string Settled = "settledSuccessfully";
    private const string RefundPending = "refundPendingSettlement";

    private static readonly string[] ApiAddresses =
    [
        "https://apitest.authorize.net/xml/v1/request.api",
        "https://api.authorize.net/xml/v1/request.api",
    ];

    private readonly StandInAccount _account;
    private readonly object _gate = new();
    private readonly Dictionary<string, JsonObject> _pages = new(StringComparer.Ordinal);
    private readonly List<Transaction> _transactions = [];
    private readonly List<Batch> _batches = [];
    private readonly Dictionary<string, Profile> _profiles = new(StringComparer.Ordinal);
    private readonly List<(string Body, string Signature)> _notifications = [];
    private long _lastId = 1000;

    /// <summary>Keeps <paramref name="account"/> as the only merchant account.</summary>
    public AuthorizeNetStandIn(StandInAccount account)
    {
        _account = account;
    }

    /// <summary>
    /// The payer submits the hosted page of <paramref name="token"/> with
    /// <paramref name="cardNumber"/>; returns the transaction id. When the page was asked to add
    /// the card to a customer profile, the card joins it.
    /// </summary>
    public string Checkout(string token, string cardNumber)
    {
        lock (_gate)
        {
            if (!_pages.Remove(token, out var page))
            {
                throw new ArgumentException("No hosted page was issued under this token.", nameof(token));
            }

            var request = page["transactionRequest"]!;
            var profileId = (string?)request["profile"]?["customerProfileId"];
            var addsCard = (bool?)Setting(page, "hostedPaymentCustomerOptions")?["addPaymentProfile"] == true;
            var lastFour = cardNumber[^4..];
            var cardType = CardType(cardNumber);
            Card? card = null;
            if (addsCard && profileId is not null
                && _profiles.TryGetValue(profileId, out var profile))
            {
                card = new Card(NextId(), lastFour, cardType)
                {
                    IsDefault = profile.Cards.Count == 0,
                    BillTo = request["billTo"]?.DeepClone(),
                };
                profile.Cards.Add(card);
            }

            return RecordPayment(request, lastFour, cardType, card is null ? null : profileId, card?.Id).Id;
        }
    }

    /// <summary>
    /// The bank closes a batch now: captured payments settle and pending refunds settle. Returns
    /// the batch id.
    /// </summary>
    public string Settle()
    {
        lock (_gate)
        {
            // Settlement times are kept to the second, as the batch list's date window is written.
            var now = DateTimeOffset.UtcNow;
            // Batches close here only when Settle is called, and each one takes every unbatched
            // transaction at once; Authorize.Net closes batches itself, once a day at the
            // account's cutoff time.
            var batch = new Batch(NextId(), now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond)));
            foreach (var transaction in _transactions.Where(t => t.BatchId is null))
            {
                transaction.BatchId = batch.Id;
                if (transaction.Status is Captured or RefundPending)
                {
                    transaction.Status = transaction.Status == Captured ? Settled : "refundSettledSuccessfully";
                    transaction.SettleAmount = transaction.Amount;
                }
            }

            _batches.Add(batch);
            return batch.Id;
        }
    }

    /// <summary>The bank sends the settled payment <paramref name="transactionId"/> back.</summary>
    public void Return(string transactionId)
    {
        lock (_gate)
        {
            var transaction = Find(transactionId);
            if (transaction?.Status != Settled)
            {
                throw new InvalidOperationException("Only a settled payment can be returned.");
            }

            transaction.Status = "returnedItem";
        }
    }

    /// <summary>The webhook deliveries queued since the last call: each body with its X-ANET-Signature.</summary>
    public IReadOnlyList<(string Body, string Signature)> TakeNotifications()
    {
        lock (_gate)
        {
            var taken = _notifications.ToList();
            _notifications.Clear();
            return taken;
        }
    }

    /// <inheritdoc />
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The answer names its request, so the caller's final-host check sees the host it asked.
        if (request.Method != HttpMethod.Post || !ApiAddresses.Contains(request.RequestUri?.AbsoluteUri))
        {
            return new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request };
        }

        var (name, body) = JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!.AsObject().Single();
        string answer;
        lock (_gate)
        {
            answer = Answer(name, body!.AsObject()).ToJsonString();
        }

        // The body is sent without a byte-order mark, whereas Authorize.Net's JSON answers begin
        // with one.
        return new HttpResponseMessage(HttpStatusCode.OK)
        {
            RequestMessage = request,
            Content = new StringContent(answer, Encoding.UTF8, "application/json"),
        };
    }

    private JsonObject Answer(string name, JsonObject request)
    {
        var login = request["merchantAuthentication"];
        if ((string?)login?["name"] != _account.LoginId || (string?)login?["transactionKey"] != _account.TransactionKey)
        {
            return Error("E00007");
        }

        return name switch
        {
            "getMerchantDetailsRequest" => Ok(new JsonObject
            {
                ["isTestMode"] = _account.IsTestMode,
                ["currencies"] = new JsonArray(_account.Currencies.Select(c => (JsonNode?)c).ToArray()),
            }),
            "getHostedPaymentPageRequest" => HostedPage(request),
            "createTransactionRequest" => CreateTransaction(request["transactionRequest"]!),
            "getTransactionDetailsRequest" => TransactionDetails((string?)request["transId"]),
            "getUnsettledTransactionListRequest" => Page(_transactions.Where(t => t.BatchId is null), request),
            "getSettledBatchListRequest" => SettledBatches(request),
            "getTransactionListRequest" => Page(
                _transactions.Where(t => t.BatchId is not null && t.BatchId == (string?)request["batchId"]), request),
            "createCustomerProfileRequest" => CreateProfile(request["profile"]!),
            "getCustomerProfileRequest" => CustomerProfile((string?)request["customerProfileId"]),
            "updateCustomerPaymentProfileRequest" => UpdateCard(request),
            "deleteCustomerPaymentProfileRequest" => DeleteCard(request),
            _ => Error("E00003"),
        };
    }

    private JsonObject HostedPage(JsonObject request)
    {
        // Counted like the ids, so a session piped from a file knows the token it will get.
        var token = "token" + NextId();
        // A token here stays usable until Checkout takes it, with no expiry; Authorize.Net's
        // hosted-page tokens expire after 15 minutes.
        _pages[token] = request;
        return Ok(new JsonObject { ["token"] = token });
    }

    private JsonObject CreateTransaction(JsonNode request)
    {
        switch ((string?)request["transactionType"])
        {
            case "authCaptureTransaction" when (request["profile"]?["paymentProfile"] is not null):
                {
                    var profileId = (string?)request["profile"]!["customerProfileId"];
                    var cardId = (string?)request["profile"]!["paymentProfile"]!["paymentProfileId"];
                    var card = FindCard(profileId, cardId);
                    if (card is null)
                    {
                        return Error("E00040");
                    }

                    var charge = RecordPayment(request, card.LastFour, card.CardType, profileId, card.Id);
                    return charge.Status == Captured ? Response("1", charge.Id) : Response("2", charge.Id, "2");
                }
            case "refundTransaction":
                {
                    var original = Find((string?)request["refTransId"]);
                    if (original is null)
                    {
                        return Response("3", "0", "16");
                    }

                    var amount = Amount(request);
                    var left = original.Amount - _transactions.Where(t => t.RefundOf == original.Id).Sum(t => t.Amount);
                    var card = (string?)request["payment"]?["creditCard"]?["cardNumber"];
                    if (original.Status != Settled || card is null || !card.EndsWith(original.LastFour, StringComparison.Ordinal)
                        || amount <= 0 || amount > left)
                    {
                        return Response("3", "0", "54");
                    }

                    var refund = new Transaction(NextId(), (string?)request["order"]?["invoiceNumber"], amount,
                        original.LastFour, original.CardType, null, null, original.Id) { Status = RefundPending };
                    _transactions.Add(refund);
                    Notify("refund", refund.Id);
                    return Response("1", refund.Id);
                }
            case "voidTransaction":
                {
                    var voided = Find((string?)request["refTransId"]);
                    if (voided?.Status != Captured)
                    {
                        return Response("3", "0", "16");
                    }

                    voided.Status = "voided";
                    Notify("void", voided.Id);
                    return Response("1", voided.Id);
                }
            default:
                return Error("E00003");
        }
    }

    private JsonObject TransactionDetails(string? transactionId)
    {
        var transaction = Find(transactionId);
        if (transaction is null)
        {
            return Error("E00040");
        }

        var details = new JsonObject
        {
            ["transId"] = transaction.Id,
            ["transactionStatus"] = transaction.Status,
            ["order"] = new JsonObject { ["invoiceNumber"] = transaction.InvoiceNumber },
            ["authAmount"] = transaction.Amount,
            ["payment"] = new JsonObject { ["creditCard"] = MaskedCard(transaction.LastFour, transaction.CardType) },
        };
        if (transaction.SettleAmount is { } settled)
        {
            details["settleAmount"] = settled;
        }

        if (transaction.CustomerProfileId is not null)
        {
            details["profile"] = new JsonObject
            {
                ["customerProfileId"] = transaction.CustomerProfileId,
                ["customerPaymentProfileId"] = transaction.PaymentProfileId,
            };
        }

        return Ok(new JsonObject { ["transaction"] = details });
    }

    private static JsonObject Page(IEnumerable<Transaction> transactions, JsonObject request)
    {
        // Newest first; the offset is the page number, from 1.
        var all = transactions.Reverse().ToList();
        var limit = (int?)request["paging"]?["limit"] ?? 1000;
        var page = (int?)request["paging"]?["offset"] ?? 1;
        var rows = all.Skip((page - 1) * limit).Take(limit).Select(t => (JsonNode?)new JsonObject
        {
            ["transId"] = t.Id,
            ["invoiceNumber"] = t.InvoiceNumber,
            ["transactionStatus"] = t.Status,
        });
        return Ok(new JsonObject
        {
            ["transactions"] = new JsonArray(rows.ToArray()),
            ["totalNumInResultSet"] = all.Count,
        });
    }

    private JsonObject SettledBatches(JsonObject request)
    {
        // Any date window is accepted here, whereas Authorize.Net refuses a batch-list date range
        // longer than 31 days.
        var first = DateTimeOffset.Parse((string)request["firstSettlementDate"]!, CultureInfo.InvariantCulture);
        var last = DateTimeOffset.Parse((string)request["lastSettlementDate"]!, CultureInfo.InvariantCulture);
        var batches = _batches
            .Where(b => b.SettledAt >= first && b.SettledAt <= last)
            .Select(b => (JsonNode?)new JsonObject { ["batchId"] = b.Id });
        return Ok(new JsonObject { ["batchList"] = new JsonArray(batches.ToArray()) });
    }

    private JsonObject CreateProfile(JsonNode request)
    {
        var merchantCustomerId = (string)request["merchantCustomerId"]!;
        var existing = _profiles.Values.FirstOrDefault(p => p.MerchantCustomerId == merchantCustomerId);
        if (existing is not null)
        {
            return Error("E00039", new JsonObject { ["customerProfileId"] = existing.Id });
        }

        var profile = new Profile(NextId(), merchantCustomerId, (string?)request["email"]);
        _profiles.Add(profile.Id, profile);
        return Ok(new JsonObject { ["customerProfileId"] = profile.Id });
    }

    private JsonObject CustomerProfile(string? profileId)
    {
        if (profileId is null || !_profiles.TryGetValue(profileId, out var profile))
        {
            return Error("E00040");
        }

        var cards = profile.Cards.Select(c => (JsonNode?)new JsonObject
        {
            ["billTo"] = c.BillTo?.DeepClone(),
            ["customerPaymentProfileId"] = c.Id,
            ["defaultPaymentProfile"] = c.IsDefault,
            ["payment"] = new JsonObject { ["creditCard"] = MaskedCard(c.LastFour, c.CardType) },
        });
        return Ok(new JsonObject
        {
            ["profile"] = new JsonObject
            {
                ["customerProfileId"] = profile.Id,
                ["merchantCustomerId"] = profile.MerchantCustomerId,
                ["email"] = profile.Email,
                ["paymentProfiles"] = new JsonArray(cards.ToArray()),
            },
        });
    }

    private JsonObject UpdateCard(JsonObject request)
    {
        var profileId = (string?)request["customerProfileId"];
        var update = request["paymentProfile"];
        var card = FindCard(profileId, (string?)update?["customerPaymentProfileId"]);
        var masked = (string?)update?["payment"]?["creditCard"]?["cardNumber"];
        if (card is null || masked is null || !masked.EndsWith(card.LastFour, StringComparison.Ordinal))
        {
            return Error("E00040");
        }

        card.BillTo = update!["billTo"]?.DeepClone();
        if ((bool?)update["defaultPaymentProfile"] == true)
        {
            foreach (var other in _profiles[profileId!].Cards)
            {
                other.IsDefault = other.Id == card.Id;
            }
        }

        return Ok(new());
    }

    private JsonObject DeleteCard(JsonObject request)
    {
        var profileId = (string?)request["customerProfileId"];
        var card = FindCard(profileId, (string?)request["customerPaymentProfileId"]);
        if (card is null)
        {
            return Error("E00040");
        }

        _profiles[profileId!].Cards.Remove(card);
        return Ok(new());
    }

    /// <summary>Records a payment of the request's amount under its invoice number, and queues its notification.</summary>
    private Transaction RecordPayment(
        JsonNode request, string lastFour, string cardType, string? profileId, string? cardId)
    {
        var payment = new Transaction(NextId(), (string?)request["order"]?["invoiceNumber"], Amount(request),
            lastFour, cardType, profileId, cardId, null)
        {
            Status = Declines(lastFour) ? "declined" : Captured,
        };
        _transactions.Add(payment);
        Notify("authcapture", payment.Id);
        return payment;
    }

    /// <summary>Queues a notification, signed as Authorize.Net signs: HMAC-SHA512 keyed with the signature key.</summary>
    private void Notify(string eventName, string transactionId)
    {
        var body = new JsonObject
        {
            ["eventType"] = $"net.authorize.payment.{eventName}.created",
            ["payload"] = new JsonObject { ["entityName"] = "transaction", ["id"] = transactionId },
        }.ToJsonString();
        var digest = HMACSHA512.HashData(Encoding.UTF8.GetBytes(_account.SignatureKey), Encoding.UTF8.GetBytes(body));
        _notifications.Add((body, "sha512=" + Convert.ToHexString(digest)));
    }

    private Transaction? Find(string? transactionId) => _transactions.FirstOrDefault(t => t.Id == transactionId);

    private Card? FindCard(string? profileId, string? cardId)
        => profileId is not null && _profiles.TryGetValue(profileId, out var profile)
            ? profile.Cards.FirstOrDefault(c => c.Id == cardId)
            : null;

    private string NextId() => (++_lastId).ToString(CultureInfo.InvariantCulture);

    private static bool Declines(string cardNumber) => cardNumber.EndsWith(DecliningCardSuffix, StringComparison.Ordinal);

    /// <summary>
    /// Only the first digit decides the type here, so every card starting with 3 is AmericanExpress
    /// and any other unlisted digit is Discover; Authorize.Net also reports types such as JCB and
    /// DinersClub, told apart by longer prefixes.
    /// </summary>
    private static string CardType(string cardNumber) => cardNumber[0] switch
    {
        '3' => "AmericanExpress",
        '4' => "Visa",
        '5' => "MasterCard",
        _ => "Discover",
    };

    private static decimal Amount(JsonNode request)
        => decimal.Parse((string)request["amount"]!, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);

    /// <summary>The value of one hosted-page setting, which travels as JSON text.</summary>
    private static JsonNode? Setting(JsonObject page, string name)
    {
        var setting = page["hostedPaymentSettings"]?["setting"]?.AsArray()
            .FirstOrDefault(s => (string?)s?["settingName"] == name);
        return setting is null ? null : JsonNode.Parse((string)setting["settingValue"]!);
    }

    private static JsonObject MaskedCard(string lastFour, string cardType)
        => new() { ["cardNumber"] = "XXXX" + lastFour, ["cardType"] = cardType };

    private static JsonObject Response(string responseCode, string transactionId, string? errorCode = null)
    {
        var response = new JsonObject { ["responseCode"] = responseCode, ["transId"] = transactionId };
        if (errorCode is not null)
        {
            response["errors"] = new JsonArray(new JsonObject { ["errorCode"] = errorCode });
        }

        return Ok(new JsonObject { ["transactionResponse"] = response });
    }

    private static JsonObject Ok(JsonObject answer) => WithMessages(answer, "Ok", "I00001");

    private static JsonObject Error(string code, JsonObject? answer = null) => WithMessages(answer ?? new(), "Error", code);

    private static JsonObject WithMessages(JsonObject answer, string resultCode, string code)
    {
        answer["messages"] = new JsonObject
        {
            ["resultCode"] = resultCode,
            ["message"] = new JsonArray(new JsonObject { ["code"] = code }),
        };
        return answer;
    }

    /// <summary>A recorded transaction; a refund names the payment it refunds.</summary>
    private sealed record Transaction(
        string Id,
        string? InvoiceNumber,
        decimal Amount,
        string LastFour,
        string CardType,
        string? CustomerProfileId,
        string? PaymentProfileId,
        string? RefundOf)
    {
        public required string Status { get; set; }

        public decimal? SettleAmount { get; set; }

        public string? BatchId { get; set; }
    }

    /// <summary>A closed settlement batch.</summary>
    private sealed record Batch(string Id, DateTimeOffset SettledAt);

    /// <summary>A customer profile and its cards.</summary>
    private sealed record Profile(string Id, string MerchantCustomerId, string? Email)
    {
        public List<Card> Cards { get; } = [];
    }

    /// <summary>A card kept in a customer profile.</summary>
    private sealed record Card(string Id, string LastFour, string CardType)
    {
        public bool IsDefault { get; set; }

        public JsonNode? BillTo { get; set; }
    }
}
