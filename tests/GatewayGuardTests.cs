/*
 * Checks that bad settings and bad answers are named instead of passed on. Settings are changed by
 * passing one override to TestHosts.Create, and the API client is fed through TestHosts.Over with
 * a function that returns the same response whatever it is asked. Each test then reads the health
 * report, the currency or a thrown exception.
 */
using System.Net;
using System.Text;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure.Exceptions;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Tests;

/// <summary>The settings the gateway checks, and the guards of its Authorize.Net client.</summary>
public sealed class GatewayGuardTests
{
    /// <summary>
    /// The messages part of a successful answer, spliced into the raw JSON of the paging test.
    /// </summary>
    private const string Ok = """{"resultCode":"Ok","message":[{"code":"I00001"}]}""";

    [Theory]
    [InlineData("--plugin:sandbox_transaction_key=wrong", PluginHealth.Unhealthy, "refused the credentials")]
    [InlineData("--plugin:sandbox_login_id=", PluginHealth.Unhealthy, "'sandbox_login_id'")]
    [InlineData("--plugin:currency=EUR", PluginHealth.Warning, "does not accept EUR")]
    [InlineData("--plugin:mode=production", PluginHealth.Warning, "test mode")]
    public async Task ConnectionReport_NamesWhatIsWrong(string setting, PluginHealth health, string message)
    {
        var report = await TestHosts.Create(null, setting).Gateway.GetStatusAsync(default);

        Assert.Equal(health, report.Health);
        Assert.Contains(message, report.Message);
    }

    [Theory]
    [InlineData("JPY")]
    [InlineData("")]
    public void Currency_MissingOrUnsupportedThrowsNamingIt(string currency)
    {
        var gateway = TestHosts.Create(null, "--plugin:currency=" + currency).Gateway;

        var error = Assert.Throws<InvalidOperationException>(() => gateway.CurrencyCode);

        // With an empty currency there is no code to name, so the message is expected to name the
        // setting 'currency' instead.
        Assert.Contains(currency == "" ? "'currency'" : currency, error.Message);
    }

    [Fact]
    public async Task Client_ReportsAnAnswerThatIsNotHttp200()
    {
        var gateway = TestHosts.Over(_ => new HttpResponseMessage(HttpStatusCode.BadGateway));

        var report = await gateway.GetStatusAsync(default);

        Assert.Equal(PluginHealth.Unhealthy, report.Health);
        Assert.Contains("HttpStatus HTTP 502", report.Message);
    }

    [Fact]
    public async Task Client_ReadsAnUndocumentedRefusalCodeAsAnUnusableAnswer()
    {
        // The answer is otherwise well formed; only its error code is one the client does not
        // know.
        var gateway = TestHosts.Over(_ => Json("""{"messages":{"resultCode":"Error","message":[{"code":"E99999"}]}}"""));

        var report = await gateway.GetStatusAsync(default);

        Assert.Contains("UnusableAnswer", report.Message);
    }

    [Fact]
    public async Task Client_RefusesAListWhosePagesNeverReachItsTotal()
    {
        // Every page holds one row but claims 5000 in all, so paging can never reach the total and
        // the client is expected to stop with ListTooLong.
        var gateway = TestHosts.Over(_ => Json(
            $$"""{"transactions":[{"transId":"7","transactionStatus":"declined","invoiceNumber":"X"}],"totalNumInResultSet":5000,"messages":{{Ok}}}"""));

        var error = await Assert.ThrowsAsync<AuthorizeNetApiException>(() => gateway.GetStatusAsync("INV-1", default));

        Assert.Equal(AuthorizeNetFailureKind.ListTooLong, error.Kind);
    }

    private static HttpResponseMessage Json(string body)
        => new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
}
