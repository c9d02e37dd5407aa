/*
 * Pins the hosted payment rules through the gateway of a host from TestHosts: what status a
 * payment reports after checkout, settlement or a bank return, and when a refund voids, repeats or
 * is refused. It also checks the pure builders the gateway draws on: the hosted page request JSON,
 * line items, payer fields and the hosted page texts. Each test builds its own host, so no state
 * is shared between tests.
 */
using System.Text.Json.Nodes;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Tests;

/// <summary>The rules the hosted payment, its status and its refunds rest on.</summary>
public sealed class PaymentRuleTests
{
    /// <summary>
    /// Every builder test here uses USD with its ISO 4217 numeric code "840".
    /// </summary>
    private static readonly AuthorizeNetCurrency Usd = new("USD", "840");

    [Fact]
    public async Task Status_IsPendingBeforeCheckoutAndCancelledForADeclinedCard()
    {
        var host = TestHosts.Create();
        // INV-1 goes through checkout with the declining card, while INV-2 only gets a hosted
        // payment created and is never paid.
        await TestHosts.PayAsync(host, "INV-1", 2500, TestHosts.DecliningCard);
        await host.Gateway.CreatePaymentAsync(new PaymentInstruction
        {
            OrderNumber = "INV-2",
            AmountMinor = 900,
            ReturnUrl = "https://panel.example.com/return",
        }, default);

        // A declined card reports Cancelled rather than Declined, and an order with no checkout
        // yet reports Pending.
        Assert.Equal(GatewayPaymentState.Cancelled, (await host.Gateway.GetStatusAsync("INV-1", default)).State);
        Assert.Equal(GatewayPaymentState.Pending, (await host.Gateway.GetStatusAsync("INV-2", default)).State);
    }

    [Fact]
    public async Task Status_OfARememberedPaymentTheBankReturnedIsRefunded()
    {
        var host = TestHosts.Create();
        var paid = await TestHosts.PayAsync(host, "INV-1", 2500);
        // Before Settle the payment is still unsettled, so calling it first is what lets the
        // status read Paid before the return.
        host.StandIn.Settle();
        Assert.Equal(GatewayPaymentState.Paid, (await host.Gateway.GetStatusAsync("INV-1", default)).State);

        host.StandIn.Return(paid);

        Assert.Equal(GatewayPaymentState.Refunded, (await host.Gateway.GetStatusAsync("INV-1", default)).State);
    }

    [Fact]
    public async Task Refund_OfAllOfAnUnsettledPaymentVoidsItAndIsNotReportedAsRefunded()
    {
        var host = TestHosts.Create();
        var paid = await TestHosts.PayAsync(host, "INV-1", 2500);
        await host.Gateway.GetStatusAsync("INV-1", default);

        // Refunding all 2500 of an unsettled payment returns the same value PayAsync returned for
        // the payment.
        Assert.Equal(paid, await host.Gateway.RefundAsync("INV-1", 2500, default));

        var status = await host.Gateway.GetStatusAsync("INV-1", default);
        // The voided payment shows the note "voided" with state Declined, never Refunded.
        Assert.Equal(("voided", GatewayPaymentState.Declined), (status.StatusNote, status.State));
    }

    [Fact]
    public async Task Refund_RetriedUnderTheSameRefundIdGivesTheFirstAndMakesNoSecond()
    {
        var host = TestHosts.Create();
        await TestHosts.PayAsync(host, "INV-1", 2500);
        host.StandIn.Settle();
        var instruction = new RefundInstruction("INV-1", 1000, "refund-1", 0);
        var first = await host.Gateway.RefundAsync(instruction, default);
        // Notifications are drained here, so anything left after the retry could only come from a
        // second refund.
        host.StandIn.TakeNotifications();

        var again = await host.Gateway.RefundAsync(instruction, default);

        Assert.Equal(first, again);
        Assert.Empty(host.StandIn.TakeNotifications());
    }

    [Fact]
    public async Task Refund_OfPartOfAnUnsettledPaymentOrMoreThanIsLeftIsRefused()
    {
        var host = TestHosts.Create();
        await TestHosts.PayAsync(host, "INV-1", 2500);
        await TestHosts.PayAsync(host, "INV-2", 2500);
        host.StandIn.Settle();
        await TestHosts.PayAsync(host, "INV-3", 2500);

        // INV-1 is unsettled and 2501 is more than its 2500, INV-2 is settled but 2000 is passed
        // as the instruction's last value so 1000 is more than is left, and INV-3 was paid after
        // Settle so a partial 1000 is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Gateway.RefundAsync("INV-1", 2501, default));
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => host.Gateway.RefundAsync(new RefundInstruction("INV-2", 1000, "refund-1", 2000), default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Gateway.RefundAsync("INV-3", 1000, default));
    }

    [Theory]
    [InlineData("INV 1", "https://panel.example.com/return")]
    [InlineData("INV-1", "http://panel.example.com/return")]
    public async Task HostedPayment_RefusesABadOrderNumberOrAReturnUrlThatIsNotHttps(string order, string returnUrl)
    {
        var instruction = new PaymentInstruction { OrderNumber = order, AmountMinor = 100, ReturnUrl = returnUrl };

        await Assert.ThrowsAsync<ArgumentException>(() => TestHosts.Create().Gateway.CreatePaymentAsync(instruction, default));
    }

    [Fact]
    public void HostedPageRequest_CarriesThePayerAndAddsTheCardOnlyWhenItIsSaved()
    {
        var instruction = new PaymentInstruction
        {
            OrderNumber = "INV-1",
            AmountMinor = 1250,
            ReturnUrl = "https://panel.example.com/return",
            CustomerRef = " 1001 ",
            SavePaymentMethod = true,
            PayerName = "Ana Lu  Ruiz",
            PayerPhone = "+1 555 0100",
            BillingCountry = "us",
            Language = " pt-BR ",
        };

        var request = HostedPage(instruction);
        var plain = HostedPage(instruction with { SavePaymentMethod = false });

        var transaction = request["transactionRequest"]!;
        // 1250 minor units become "12.50", and " 1001 " is trimmed to the customer profile id
        // "1001".
        Assert.Equal(("12.50", "1001"), ((string)transaction["amount"]!, (string)transaction["profile"]!["customerProfileId"]!));
        var billTo = transaction["billTo"]!;
        // "Ana Lu  Ruiz" splits at the last word into "Ana Lu" and "Ruiz", and "us" is upper-cased
        // to "US".
        Assert.Equal(("Ana Lu", "Ruiz", "US", "+1 555 0100"), ((string)billTo["firstName"]!, (string)billTo["lastName"]!,
            (string)billTo["country"]!, (string)billTo["phoneNumber"]!));
        // The language " pt-BR " picks the Portuguese return link text.
        Assert.Contains("\"urlText\":\"Continuar\"", Settings(request));
        Assert.Contains("\"addPaymentProfile\":true", Settings(request));
        // Without SavePaymentMethod neither the addPaymentProfile setting nor the customer profile
        // is sent.
        Assert.DoesNotContain("addPaymentProfile", Settings(plain));
        Assert.Null(plain["transactionRequest"]!["profile"]);
    }

    [Fact]
    public void LineItems_GoOnlyWhenTheyAddUpToTheAmount()
    {
        PaymentInvoiceLine[] lines = [new("Hosting", 2.5m, 400), new("Domain", 1, 250)];

        // The lines add up exactly: 2.5 × 400 = 1000 plus 1 × 250 = 250 gives 1250, so items are
        // numbered from "1" with unit prices in major units.
        var items = AuthorizeNetLineItems.From(lines, 1250, Usd);

        Assert.Equal([("1", "Hosting", "2.5", "4.00"), ("2", "Domain", "1", "2.50")],
            items!.Select(i => (i.ItemId, i.Name, i.Quantity, i.UnitPrice)));
        // A total of 1251 no longer matches, a zero amount gives no items, and a blank item name
        // drops all of them.
        Assert.Null(AuthorizeNetLineItems.From(lines, 1251, Usd));
        Assert.Null(AuthorizeNetLineItems.From([new("Hosting", 1, 0)], 0, Usd));
        Assert.Null(AuthorizeNetLineItems.From([new(" ", 1, 1250)], 1250, Usd));
    }

    [Fact]
    public void Payers_LeaveOutWhatDoesNotFitAndCutNames()
    {
        // A single word becomes the last name with no first name, and a 60-letter name is cut to
        // 50.
        Assert.Equal(new AuthorizeNetBillingName(null, "Cher"), AuthorizeNetPayers.SplitName(" Cher "));
        Assert.Equal(50, AuthorizeNetPayers.SplitName(new string('a', 60))!.LastName.Length);
        // A 26-digit phone, a three-letter country and a customer id with a hyphen are left out,
        // while a padded plain id is trimmed.
        Assert.Null(AuthorizeNetPayers.UsablePhone(new string('1', 26)));
        Assert.Null(AuthorizeNetPayers.UsableCountry("usa"));
        Assert.Null(AuthorizeNetPayers.UsableCustomerId("acct-42"));
        Assert.Equal("acct42", AuthorizeNetPayers.UsableCustomerId(" acct42 "));
    }

    [Fact]
    public void HostedPageTexts_FollowThePrimaryLanguageAndFallBackToEnglish()
    {
        // "DE_at" matches German through its primary language, case-insensitively, while "zh-Hant"
        // and null fall back to the English texts.
        Assert.Equal("Abbrechen", AuthorizeNetHostedPageTexts.For("DE_at").Cancel);
        Assert.Equal("Continue", AuthorizeNetHostedPageTexts.For("zh-Hant").Return);
        Assert.Equal("Continue", AuthorizeNetHostedPageTexts.For(null).Return);
    }

    /// <summary>
    /// Builds the request with fixed credentials and returns its getHostedPaymentPageRequest node.
    /// </summary>
    private static JsonNode HostedPage(PaymentInstruction instruction)
        => JsonNode.Parse(AuthorizeNetRequests.HostedPage(new AuthorizeNetCredentials("login", "key"), instruction, Usd))!
            ["getHostedPaymentPageRequest"]!;

    /// <summary>
    /// Joins every settingValue with spaces so a test can search all hosted page settings as one
    /// string.
    /// </summary>
    private static string Settings(JsonNode request)
        => string.Join(" ", request["hostedPaymentSettings"]!["setting"]!.AsArray().Select(s => (string)s!["settingValue"]!));
}
