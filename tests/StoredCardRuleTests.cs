/*
 * Pins the stored card rules through the gateway: a charge repeated under one key is not charged
 * again, a declined charge stays findable by its key, bad input is refused before any request, and
 * card removal and default selection keep to what the customer holds. Each test sets up customers
 * and cards with TestHosts.CustomerWithCardAsync.
 */
using Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Tests;

/// <summary>The rules stored cards and their charges rest on.</summary>
public sealed class StoredCardRuleTests
{
    [Fact]
    public async Task Charge_ReplayedUnderTheSameKeyReturnsTheFirstAndChargesNothing()
    {
        var host = TestHosts.Create();
        var (customer, method) = await TestHosts.CustomerWithCardAsync(host, "client-1");
        var first = await host.Gateway.ChargeAsync(JobTests.Charge(customer, method, "renewal-1"), default);
        // Draining notifications here means any left after the replay would come from a second
        // charge.
        host.StandIn.TakeNotifications();

        var again = await host.Gateway.ChargeAsync(JobTests.Charge(customer, method, "renewal-1"), default);

        Assert.Equal(first, again);
        Assert.Empty(host.StandIn.TakeNotifications());
    }

    [Fact]
    public async Task Charge_OnADecliningCardIsDeclined()
    {
        var host = TestHosts.Create();
        var (customer, method) = await TestHosts.CustomerWithCardAsync(host, "client-1", TestHosts.DecliningCard);

        var result = await host.Gateway.ChargeAsync(JobTests.Charge(customer, method, "renewal-1"), default);

        // A declined charge reports no amount, and looking it up by its key "renewal-1" finds the
        // same Declined outcome.
        Assert.Equal((StoredChargeOutcome.Declined, null), (result.Outcome, result.AmountMinor));
        Assert.Equal(StoredChargeOutcome.Declined, (await host.Gateway.FindChargeAsync(customer, "renewal-1", default)).Outcome);
    }

    [Theory]
    [InlineData("1001", "1002", "978")]
    [InlineData("cus_1", "1002", "840")]
    [InlineData("1001", "0", "840")]
    public async Task Charge_InAnotherCurrencyOrWithAMalformedReferenceIsRefusedBeforeAnyRequest(
        string customer, string method, string currency)
    {
        // Any request throws InvalidOperationException, so the expected ArgumentException proves
        // the charge was refused before one was made.
        var gateway = TestHosts.Over(_ => throw new InvalidOperationException("No request was expected."));

        await Assert.ThrowsAsync<ArgumentException>(
            () => gateway.ChargeAsync(JobTests.Charge(customer, method, "renewal-1", currency), default));
    }

    [Fact]
    public async Task Cards_RemovingOneAlreadyGonePassesAndAnUnknownProfileHasNone()
    {
        var host = TestHosts.Create();
        var (customer, method) = await TestHosts.CustomerWithCardAsync(host, "client-1");
        await host.Gateway.RemoveMethodAsync(customer, method, default);

        // Removing the same card a second time completes without an error.
        await host.Gateway.RemoveMethodAsync(customer, method, default);

        // A profile id never created lists no methods rather than failing.
        Assert.Empty(await host.Gateway.ListMethodsAsync("424242", default));
    }

    [Fact]
    public async Task DefaultCard_ThatTheCustomerDoesNotHoldIsRefused()
    {
        var host = TestHosts.Create();
        var (customer, _) = await TestHosts.CustomerWithCardAsync(host, "client-1");
        var (_, othersCard) = await TestHosts.CustomerWithCardAsync(host, "client-2");

        // client-2's card can't become client-1's default.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => host.Gateway.SetDefaultMethodAsync(customer, othersCard, default));
    }
}
