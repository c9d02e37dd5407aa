using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using AuthorizeNet.StandIn;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Lifecycle;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Application;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Example;

/// <summary>
/// Does the host panel's part and no more: creates the gateway over the Authorize.Net stand-in,
/// runs one command a line through the SDK's interfaces, prints each result as JSON, and delivers
/// the stand-in's signed notifications to the plug-in's webhook.
/// </summary>
internal sealed class ExampleHost : IPluginHostPaymentApi
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly TextWriter _output;

    /// <summary>
    /// Creates the stand-in from the "standIn" settings and the gateway, through its public
    /// constructor, from the "plugin" settings.
    /// </summary>
    public ExampleHost(IConfiguration settings, TextWriter output, ILoggerFactory loggers)
    {
        _output = output;
        var account = settings.GetSection("standIn");
        StandIn = new AuthorizeNetStandIn(new StandInAccount(
            account["loginId"]!,
            account["transactionKey"]!,
            account["signatureKey"]!,
            account.GetValue<bool>("isTestMode"),
            account.GetSection("currencies").GetChildren().Select(c => c.Value!).ToList()));
        Gateway = new AuthorizeNetPaymentGateway(settings.GetSection("plugin"),
            loggers.CreateLogger<AuthorizeNetPaymentGateway>(), new HandlerHttpClientFactory(StandIn),
            new InMemoryPluginStore());
    }

    /// <summary>The plug-in, as the host created it.</summary>
    public AuthorizeNetPaymentGateway Gateway { get; }

    /// <summary>Authorize.Net's stand-in: its payer, its bank and its notifications.</summary>
    public AuthorizeNetStandIn StandIn { get; }

    /// <summary>settings.json beside the program, then any setting given on the command line.</summary>
    public static IConfiguration LoadSettings(string[] args) => new ConfigurationBuilder()
        .SetBasePath(AppContext.BaseDirectory)
        .AddJsonFile("settings.json")
        .AddCommandLine(args)
        .Build();

    /// <summary>
    /// Runs one command line and prints its result, or its exception as one line, then delivers
    /// what the stand-in queued meanwhile.
    /// </summary>
    public async Task RunAsync(string line, CancellationToken ct)
    {
        try
        {
            _output.WriteLine(JsonSerializer.Serialize(await ExecuteAsync(line, ct), Json));
        }
        catch (Exception ex)
        {
            _output.WriteLine($"error {ex.GetType().Name}: {ex.Message}");
        }

        await DeliverNotificationsAsync(ct);
    }

    /// <summary>Passes every notification the stand-in queued to the webhook, and prints each reply.</summary>
    public async Task DeliverNotificationsAsync(CancellationToken ct)
    {
        foreach (var (body, signature) in StandIn.TakeNotifications())
        {
            _output.WriteLine("webhook " + JsonSerializer.Serialize(await DeliverAsync(body, signature, ct), Json));
        }
    }

    /// <summary>Reads the order's status from the gateway, as the host does when a webhook asks.</summary>
    public async Task RequestOrderReadAsync(string reference, CancellationToken ct)
    {
        var status = await ((IPaymentPlugin)Gateway).GetStatusAsync(reference, ct);
        _output.WriteLine($"order {reference} read: {JsonSerializer.Serialize(status, Json)}");
    }

    private async Task<object?> ExecuteAsync(string line, CancellationToken ct)
    {
        IPaymentPlugin payments = Gateway;
        IStoredCredentialPlugin cards = Gateway;
        var cut = line.IndexOf(' ');
        var command = cut < 0 ? line : line[..cut];
        var rest = cut < 0 ? "" : line[(cut + 1)..].Trim();
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (command)
        {
            case "currency":
                return payments.CurrencyCode;
            case "health":
                return await ((IPluginStatus)Gateway).GetStatusAsync(ct);
            case "pay":
                return await payments.CreatePaymentAsync(Parse<PaymentInstruction>(rest), ct);
            case "status":
                return await payments.GetStatusAsync(rest, ct);
            case "refund" when rest.StartsWith('{'):
                return await payments.RefundAsync(Parse<RefundInstruction>(rest), ct);
            case "refund":
                return await payments.RefundAsync(words[0], long.Parse(words[1]), ct);
            case "customer":
                return await cards.EnsureCustomerAsync(Parse<CredentialCustomerContext>(rest), ct);
            case "cards":
                return await cards.ListMethodsAsync(rest, ct);
            case "default":
                await cards.SetDefaultMethodAsync(words[0], words[1], ct);
                return "done";
            case "remove":
                await cards.RemoveMethodAsync(words[0], words[1], ct);
                return "done";
            case "charge":
                return await cards.ChargeAsync(Parse<StoredChargeInstruction>(rest), ct);
            case "find-charge":
                return await cards.FindChargeAsync(words[0], words[1], ct);
            case "save-card":
                return await cards.BeginSaveMethodAsync(new SaveMethodContext(), ct);
            case "checkout":
                return StandIn.Checkout(words[0], words[1]);
            case "settle":
                return StandIn.Settle();
            case "return":
                StandIn.Return(rest);
                return "done";
            case "webhook":
                var signatureAt = rest.LastIndexOf(' ');
                return await DeliverAsync(rest[..signatureAt], rest[(signatureAt + 1)..], ct);
            default:
                throw new ArgumentException($"Unknown command '{command}'.");
        }
    }

    /// <summary>Posts one notification to the plug-in's webhook as the host routes it.</summary>
    private async Task<object> DeliverAsync(string body, string signature, CancellationToken ct)
    {
        var call = new PluginCall(PluginArea.Webhook, PluginRouteMethod.Post, "/webhook",
            new Dictionary<string, IReadOnlyList<string>> { ["X-ANET-Signature"] = [signature] },
            Encoding.UTF8.GetBytes(body), this);
        var reply = await ((IPluginEndpoints)Gateway).HandleAsync(call, ct);
        return new { reply.Status, Body = Encoding.UTF8.GetString(reply.Body), reply.ContentType };
    }

    private static T Parse<T>(string json)
        => JsonSerializer.Deserialize<T>(json, Json) ?? throw new ArgumentException($"No {typeof(T).Name} was given.");
}
