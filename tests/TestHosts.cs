using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Application;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Example;
using Microsoft.Extensions.Logging.Abstractions;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Tests;

/// <summary>
/// Builds the gateway as the example host does: the example's settings, with any setting
/// overridden as on its command line.
/// </summary>
internal static class TestHosts
{
    public const string PayingCard = "4111111111111111";
    public const string DecliningCard = "4000000000000002";

    /// <summary>The example host over the Authorize.Net stand-in.</summary>
    public static ExampleHost Create(TextWriter? output = null, params string[] args)
        => new(ExampleHost.LoadSettings(args), output ?? TextWriter.Null, NullLoggerFactory.Instance);

    /// <summary>The gateway, built as the host builds it, over a handler the test answers with.</summary>
    public static AuthorizeNetPaymentGateway Over(Func<HttpRequestMessage, HttpResponseMessage> answer)
        => new(ExampleHost.LoadSettings([]).GetSection("plugin"), NullLogger<AuthorizeNetPaymentGateway>.Instance,
            new HandlerHttpClientFactory(new AnsweringHandler(answer)), new InMemoryPluginStore());

    /// <summary>The payer pays <paramref name="order"/> on the hosted page; returns the transaction id.</summary>
    public static async Task<string> PayAsync(
        ExampleHost host, string order, long amountMinor, string card = PayingCard, string? customerRef = null)
    {
        var session = await host.Gateway.CreatePaymentAsync(new PaymentInstruction
        {
            OrderNumber = order,
            AmountMinor = amountMinor,
            ReturnUrl = "https://panel.example.com/return",
            PayerName = "Ana Ruiz",
            CustomerRef = customerRef,
            SavePaymentMethod = customerRef is not null,
        }, default);
        return host.StandIn.Checkout(session.Form.Fields.Single(f => f.Key == "token").Value, card);
    }

    /// <summary>A new customer whose card <paramref name="card"/> was saved while paying an order.</summary>
    public static async Task<(string CustomerRef, string MethodRef)> CustomerWithCardAsync(
        ExampleHost host, string client, string card = PayingCard)
    {
        var customer = await host.Gateway.EnsureCustomerAsync(
            new CredentialCustomerContext(client, client + "@example.com"), default);
        await PayAsync(host, "SAVE-" + client, 100, card, customer.CustomerRef);
        var methods = await host.Gateway.ListMethodsAsync(customer.CustomerRef, default);
        return (customer.CustomerRef, methods[^1].MethodRef);
    }

    /// <summary>Answers every request with what the test says.</summary>
    private sealed class AnsweringHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = answer(request);
            response.RequestMessage = request;
            return Task.FromResult(response);
        }
    }
}
