/*
 * Pins how the webhook endpoint answers: 400 for a missing or wrong signature, an oversized or
 * unreadable body, or no signature key at all; 404 for another route; 200 for an event that is not
 * a payment; and 503 when the payment's transaction can't be fetched. Bodies are signed with Sign
 * so only the case under test differs.
 */
using System.Text;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Application;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Tests;

/// <summary>The rules the webhook rests on: what it refuses, and what it acts on.</summary>
public sealed class WebhookRuleTests
{
    private const string Key = "example-signature-key";
    /// <summary>
    /// A payment event whose transaction id the host has no record of.
    /// </summary>
    private const string Payment = """{"eventType":"net.authorize.payment.authcapture.created","payload":{"entityName":"transaction","id":"999999"}}""";

    [Fact]
    public async Task Webhook_RefusesAMissingOrWrongSignatureAndAnOversizedOrUnreadableBody()
    {
        var gateway = TestHosts.Create().Gateway;
        // Padding with MaxBodyBytes spaces puts the body over the limit even though it is
        // correctly signed and still valid JSON.
        var oversized = new string(' ', AuthorizeNetWebhookEndpoint.MaxBodyBytes) + Payment;

        Assert.Equal(400, (await gateway.HandleAsync(JobTests.Webhook(Payment, null, null), default)).Status);
        Assert.Equal(400, (await gateway.HandleAsync(JobTests.Webhook(Payment, Sign(Payment, "other-key"), null), default)).Status);
        Assert.Equal(400, (await gateway.HandleAsync(JobTests.Webhook(oversized, Sign(oversized, Key), null), default)).Status);
        Assert.Equal(400, (await gateway.HandleAsync(JobTests.Webhook("not json", Sign("not json", Key), null), default)).Status);
    }

    [Fact]
    public async Task Webhook_WithNoSignatureKeyRefusesEveryDelivery()
    {
        // A blank sandbox signature key means even a body signed with Key is refused.
        var gateway = TestHosts.Create(null, "--plugin:sandbox_signature_key= ").Gateway;

        var reply = await gateway.HandleAsync(JobTests.Webhook(Payment, Sign(Payment, Key), null), default);

        Assert.Equal(400, reply.Status);
    }

    [Fact]
    public async Task Webhook_OnAnotherRouteIsNotFound()
    {
        var reply = await TestHosts.Create().Gateway.HandleAsync(
            JobTests.Webhook(Payment, Sign(Payment, Key), null, "/other"), default);

        Assert.Equal(404, reply.Status);
    }

    [Fact]
    public async Task Webhook_ForAnEventThatIsNotAPaymentIsAcknowledgedWithoutAskingTheHost()
    {
        // The writer collects the host's output, so an empty string shows the host was never
        // asked.
        var output = new StringWriter();
        var host = TestHosts.Create(output);
        const string body = """{"eventType":"net.authorize.customer.created","payload":{"id":"1001"}}""";

        var reply = await host.Gateway.HandleAsync(JobTests.Webhook(body, Sign(body, Key), host), default);

        Assert.Equal((200, ""), (reply.Status, output.ToString()));
    }

    [Fact]
    public async Task Webhook_WhenAuthorizeNetCannotGiveTheTransactionAsksForARetry()
    {
        var host = TestHosts.Create();

        var reply = await host.Gateway.HandleAsync(JobTests.Webhook(Payment, Sign(Payment, Key), host), default);

        // 503 asks the sender to deliver the event again later.
        Assert.Equal(503, reply.Status);
    }

    /// <summary>
    /// Computes the signature over the body's UTF-8 bytes, just as the endpoint checks it.
    /// </summary>
    private static string Sign(string body, string key) => AuthorizeNetWebhookSignature.Compute(Encoding.UTF8.GetBytes(body), key);
}
