using System.Text;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Lifecycle;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure;
using Microsoft.Extensions.Logging.Abstractions;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Tests;

/// <summary>One test a job of the plug-in, through the gateway as the example host joins it.</summary>
public sealed class JobTests
{
    [Fact]
    public void Currency_IsTheNumericCodeOfTheConfiguredCurrency()
    {
        // 840 is the code paired with USD in the currency that DomainRuleTests builds.
        Assert.Equal("840", TestHosts.Create().Gateway.CurrencyCode);
    }

    [Fact]
    public async Task ConnectionReport_IsHealthyWhenTheCredentialsAreAccepted()
    {
        var report = await ((IPluginStatus)TestHosts.Create().Gateway).GetStatusAsync(default);

        Assert.Equal(PluginHealth.Healthy, report.Health);
    }

    [Fact]
    public async Task HostedPayment_PostsTheTokenToTheModesHostedPage()
    {
        // The order number itself is expected back as the gateway order id, and the form is
        // expected to post to the sandbox hosted page with a non-empty token field.
        var session = await TestHosts.Create().Gateway.CreatePaymentAsync(new PaymentInstruction
        {
            OrderNumber = "INV-1",
            AmountMinor = 2500,
            ReturnUrl = "https://panel.example.com/return",
        }, default);

        Assert.Equal("INV-1", session.GatewayOrderId);
        Assert.Equal("https://test.authorize.net/payment/payment", session.Form.Action);
        Assert.False(string.IsNullOrEmpty(Assert.Single(session.Form.Fields, f => f.Key == "token").Value));
    }

    [Fact]
    public async Task PaymentStatus_IsPaidWithTheCardTheFirstPaymentSaved()
    {
        var host = TestHosts.Create();
        var customer = await host.Gateway.EnsureCustomerAsync(new CredentialCustomerContext("client-1", "a@example.com"), default);
        var transactionId = await TestHosts.PayAsync(host, "INV-1", 2500, customerRef: customer.CustomerRef);

        var status = await host.Gateway.GetStatusAsync("INV-1", default);

        Assert.Equal(GatewayPaymentState.Paid, status.State);
        Assert.Equal((transactionId, 2500L, "840"), (status.TransactionId, status.AmountMinor!.Value, status.Currency));
        Assert.Equal(("1111", true), (status.SavedMethod!.LastFour, status.SavedMethod.IsDefault));
    }

    [Fact]
    public async Task SaveCard_OnItsOwnIsDeclinedByDesign()
    {
        var gateway = TestHosts.Create().Gateway;

        // Saving a card without a payment is refused outright, and completing any save is expected
        // to report nothing saved.
        await Assert.ThrowsAsync<NotSupportedException>(() => gateway.BeginSaveMethodAsync(new SaveMethodContext(), default));
        Assert.False((await gateway.CompleteSaveMethodAsync("any", default)).Saved);
    }

    [Fact]
    public async Task Refund_OfASettledPaymentReturnsTheRefundTransaction()
    {
        var host = TestHosts.Create();
        var paid = await TestHosts.PayAsync(host, "INV-1", 2500);
        host.StandIn.Settle();

        var refund = await host.Gateway.RefundAsync("INV-1", 1000, default);

        Assert.NotEqual(paid, refund);
        // The queue also holds the payment's authcapture notice, so the test searches for the
        // refund's notice rather than expecting a single one.
        Assert.Contains(host.StandIn.TakeNotifications(), n => n.Body.Contains("payment.refund.created") && n.Body.Contains(refund));
    }

    [Fact]
    public async Task StoredCardCustomer_IsCreatedOnceAndTheSameOnEveryCall()
    {
        var gateway = TestHosts.Create().Gateway;
        var context = new CredentialCustomerContext("client-1", "a@example.com");

        var first = await gateway.EnsureCustomerAsync(context, default);
        var again = await gateway.EnsureCustomerAsync(context, default);

        Assert.Equal(first.CustomerRef, again.CustomerRef);
    }

    [Fact]
    public async Task ListCards_GivesTheProfilesCards()
    {
        var host = TestHosts.Create();
        var (customer, method) = await TestHosts.CustomerWithCardAsync(host, "client-1", "5555555555554444");

        var card = Assert.Single(await host.Gateway.ListMethodsAsync(customer, default));

        Assert.Equal((method, "MasterCard", "4444", true), (card.MethodRef, card.CardType, card.LastFour, card.IsDefault));
    }

    [Fact]
    public async Task DefaultCard_BecomesTheProfilesOnlyDefault()
    {
        var host = TestHosts.Create();
        var (customer, first) = await TestHosts.CustomerWithCardAsync(host, "client-1");
        await TestHosts.PayAsync(host, "INV-2", 100, "5555555555554444", customer);
        // The card saved by the second payment is expected at index 1, after the first card.
        var second = (await host.Gateway.ListMethodsAsync(customer, default))[1].MethodRef;

        await host.Gateway.SetDefaultMethodAsync(customer, second, default);

        var cards = await host.Gateway.ListMethodsAsync(customer, default);
        Assert.Equal([(first, false), (second, true)], cards.Select(c => (c.MethodRef, c.IsDefault)));
        // Authorize.Net clears what a card update leaves out, so the card keeps its billing name.
        var held = await new AuthorizeNetApiClient(new HttpClient(host.StandIn), AuthorizeNetMode.Sandbox,
            new AuthorizeNetCredentials("example-login", "example-transaction-key"), TimeProvider.System,
            NullLogger.Instance).GetPaymentProfilesAsync(customer, default);
        Assert.Equal("Ruiz", (string?)held.Single(p => p.PaymentProfileId == second).BillTo?["lastName"]);
    }

    [Fact]
    public async Task RemoveCard_TakesItOffTheProfile()
    {
        var host = TestHosts.Create();
        var (customer, method) = await TestHosts.CustomerWithCardAsync(host, "client-1");

        await host.Gateway.RemoveMethodAsync(customer, method, default);

        Assert.Empty(await host.Gateway.ListMethodsAsync(customer, default));
    }

    [Fact]
    public async Task ChargeStoredCard_IsChargedInThePluginsCurrency()
    {
        var host = TestHosts.Create();
        var (customer, method) = await TestHosts.CustomerWithCardAsync(host, "client-1");

        // The Charge helper asks for 1500 minor units in 840, and the result is expected to report
        // those same values.
        var result = await host.Gateway.ChargeAsync(Charge(customer, method, "renewal-1"), default);

        Assert.Equal(StoredChargeOutcome.Charged, result.Outcome);
        Assert.Equal((1500L, "840"), (result.AmountMinor!.Value, result.Currency));
    }

    [Fact]
    public async Task FindCharge_FindsTheChargeMadeUnderTheKeyAndNoOther()
    {
        var host = TestHosts.Create();
        var (customer, method) = await TestHosts.CustomerWithCardAsync(host, "client-1");
        var charged = await host.Gateway.ChargeAsync(Charge(customer, method, "renewal-1"), default);

        // renewal-2 was never charged, so it must not be found even though the same customer has a
        // charge under renewal-1.
        var found = await host.Gateway.FindChargeAsync(customer, "renewal-1", default);
        var other = await host.Gateway.FindChargeAsync(customer, "renewal-2", default);

        Assert.Equal((true, StoredChargeOutcome.Charged, charged.TransactionId, 1500L),
            (found.Found, found.Outcome!.Value, found.TransactionId, found.AmountMinor!.Value));
        Assert.False(other.Found);
    }

    [Fact]
    public async Task Webhook_SignedPaymentAsksTheHostToReadTheOrder()
    {
        var output = new StringWriter();
        var host = TestHosts.Create(output);
        await TestHosts.PayAsync(host, "INV-1", 2500);
        // Assert.Single requires exactly one queued delivery, the authcapture notice of this
        // payment.
        var (body, signature) = Assert.Single(host.StandIn.TakeNotifications());

        var reply = await host.Gateway.HandleAsync(Webhook(body, signature, host), default);

        Assert.Equal((200, "ok"), (reply.Status, Encoding.UTF8.GetString(reply.Body)));
        // The host writes what it read to the given StringWriter, so the order being read as Paid
        // shows in its output.
        Assert.Contains("order INV-1 read: {\"state\":\"Paid\"", output.ToString());
    }

    /// <summary>
    /// Fixed amount and invoice, so tests compare against 1500; the currency defaults to 840 and
    /// can be changed by callers.
    /// </summary>
    internal static StoredChargeInstruction Charge(string customer, string method, string key, string currency = "840")
        => new()
        {
            CustomerRef = customer,
            MethodRef = method,
            AmountMinor = 1500,
            Currency = currency,
            IdempotencyKey = key,
            InvoiceReference = "INV-9",
        };

    /// <summary>
    /// A null signature sends no X-ANET-Signature header at all, not an empty one; the route
    /// defaults to /webhook.
    /// </summary>
    internal static PluginCall Webhook(string body, string? signature, object? host, string route = "/webhook")
        => new(PluginArea.Webhook, PluginRouteMethod.Post, route,
            signature is null
                ? new Dictionary<string, IReadOnlyList<string>>()
                : new Dictionary<string, IReadOnlyList<string>> { ["X-ANET-Signature"] = [signature] },
            Encoding.UTF8.GetBytes(body), host);
}
