/*
 * Checks the plug-in's rules that need no gateway: how the transactions found for an invoice
 * become one match, how webhook signatures and bodies are read, how references and ids are formed
 * and checked, and how amount text becomes minor units. Each test feeds fixed input and expects an
 * exact value or exception.
 */
using System.Text;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Tests;

/// <summary>The domain rules the jobs rest on.</summary>
public sealed class DomainRuleTests
{
    /// <summary>
    /// One captured and one settled transaction for the same invoice both count as taken money, so
    /// Choose must throw rather than pick either.
    /// </summary>
    [Fact]
    public void Matches_RefuseTwoCapturedTransactions()
    {
        AuthorizeNetTransactionSummary[] found =
        [
            new("11", "INV-1", "capturedPendingSettlement"),
            new("12", "INV-1", "settledSuccessfully"),
        ];

        Assert.Throws<InvalidOperationException>(() => AuthorizeNetMatches.Choose(found, "INV-1"));
    }

    [Fact]
    public void Matches_PreferPendingOverDeclinedAndLeaveRefundsOut()
    {
        // Row 13 is settled but names the invoice in lower case, yet the expected answer is the
        // pending row, so that row must not count; the declined row loses to the pending one.
        AuthorizeNetTransactionSummary[] found =
        [
            new("11", "INV-1", "declined"),
            new("12", "INV-1", "FDSPendingReview"),
            new("13", "inv-1", "settledSuccessfully"),
        ];
        // With the refund row left out, only the declined row is left to match.
        AuthorizeNetTransactionSummary[] refunded = [new("11", "INV-1", "declined"), new("14", "INV-1", "refundSettledSuccessfully")];

        Assert.Equal(new AuthorizeNetMatch(AuthorizeNetStatusKind.Pending, null, "FDSPendingReview"),
            AuthorizeNetMatches.Choose(found, "INV-1"));
        Assert.Equal(new AuthorizeNetMatch(AuthorizeNetStatusKind.Declined, null, "declined"),
            AuthorizeNetMatches.Choose(refunded, "INV-1"));
        // An empty list is still expected to give Pending, not Declined or an exception.
        Assert.Equal(AuthorizeNetStatusKind.Pending, AuthorizeNetMatches.Choose([], "INV-1").Kind);
    }

    [Fact]
    public void WebhookSignature_AcceptsOnlyTheBodysDigestUnderTheKey()
    {
        var body = Encoding.UTF8.GetBytes("{}");
        // The last checks swap the first seven characters for "sha256=" and drop the final
        // character, so the computed signature carries a seven-character prefix; the lower-cased
        // copy must still pass, so hex case is ignored.
        var signature = AuthorizeNetWebhookSignature.Compute(body, "key");

        Assert.True(AuthorizeNetWebhookSignature.IsValid(body, signature.ToLowerInvariant(), "key"));
        Assert.False(AuthorizeNetWebhookSignature.IsValid(body, signature, "other"));
        Assert.False(AuthorizeNetWebhookSignature.IsValid(Encoding.UTF8.GetBytes("{ }"), signature, "key"));
        Assert.False(AuthorizeNetWebhookSignature.IsValid(body, "sha256=" + signature[7..], "key"));
        Assert.False(AuthorizeNetWebhookSignature.IsValid(body, signature[..^1], "key"));
    }

    /// <summary>
    /// A numeric id is expected back as its digits in string form; the id "0" keeps the payment
    /// kind but gives no id; a customer entity or a non-payment event gives Other.
    /// </summary>
    [Theory]
    [InlineData("""{"eventType":"net.authorize.payment.refund.created","payload":{"entityName":"transaction","id":60012345678}}""", true, "60012345678")]
    [InlineData("""{"eventType":"net.authorize.payment.void.created","payload":{"entityName":"transaction","id":"0"}}""", true, null)]
    [InlineData("""{"eventType":"net.authorize.payment.void.created","payload":{"entityName":"customer","id":"12"}}""", false, null)]
    [InlineData("""{"eventType":"net.authorize.customer.created","payload":{"entityName":"transaction","id":"12"}}""", false, null)]
    public void WebhookEvent_KeepsOnlyAPaymentsWellFormedTransactionId(
        string body, bool payment, string? transactionId)
    {
        var kind = payment ? AuthorizeNetWebhookEventKind.Payment : AuthorizeNetWebhookEventKind.Other;
        Assert.Equal(new AuthorizeNetWebhookEvent(kind, transactionId), AuthorizeNetWebhookEvent.Read(Encoding.UTF8.GetBytes(body)));
    }

    [Fact]
    public void WebhookEvent_IsNothingForABodyThatIsNotAnObject()
    {
        // A JSON array and a truncated object both give null rather than an exception.
        Assert.Null(AuthorizeNetWebhookEvent.Read(Encoding.UTF8.GetBytes("[1]")));
        Assert.Null(AuthorizeNetWebhookEvent.Read(Encoding.UTF8.GetBytes("{")));
    }

    [Fact]
    public void References_AreStablePrefixedAndWithinTwentyCharacters()
    {
        // The same key must give the same 20-character reference led by 'C', and the refund
        // reference is expected to differ only in its first character.
        var charge = AuthorizeNetReferences.ForCharge("renewal-1");

        Assert.Equal(charge, AuthorizeNetReferences.ForCharge("renewal-1"));
        Assert.Equal((20, 'C'), (charge.Length, charge[0]));
        Assert.Equal(charge[1..], AuthorizeNetReferences.ForRefund("renewal-1")[1..]);
        Assert.True(AuthorizeNetReferences.IsValidReference(charge));
        Assert.Equal("client42", AuthorizeNetReferences.ForCustomer("client42"));
        // "client42" is kept as it is, while "client-42", with its hyphen, is expected to come
        // back in a form led by 'U'.
        Assert.StartsWith("U", AuthorizeNetReferences.ForCustomer("client-42"));
        Assert.False(AuthorizeNetReferences.IsValidTransactionId("000"));
        Assert.False(AuthorizeNetReferences.IsValidTransactionId(new string('1', 21)));
        Assert.False(AuthorizeNetReferences.IsValidReference("INV/1"));
    }

    [Theory]
    [InlineData("12.5", 1250L)]
    [InlineData("12.345", null)]
    [InlineData("0.00", null)]
    [InlineData("-1", null)]
    [InlineData("1e2", null)]
    [InlineData("99999999999999999999", null)]
    [InlineData(null, null)]
    public void Currencies_ToMinorReadsOnlyAPositiveAmountInTheCurrency(string? text, long? minor)
    {
        Assert.Equal(minor, AuthorizeNetCurrencies.ToMinor(text, new AuthorizeNetCurrency("USD", "840")));
    }
}
