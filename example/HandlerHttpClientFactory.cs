namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Example;

/// <summary>
/// Hands the plug-in HttpClients that run over one message handler, so its requests are answered
/// in-process by the Authorize.Net stand-in instead of going out on the network.
/// </summary>
internal sealed class HandlerHttpClientFactory : IHttpClientFactory
{
    private readonly HttpMessageHandler _handler;

    /// <summary>Builds every client on <paramref name="handler"/>.</summary>
    public HandlerHttpClientFactory(HttpMessageHandler handler)
    {
        _handler = handler;
    }

    /// <inheritdoc />
    public HttpClient CreateClient(string name) => new(_handler, disposeHandler: false);
}
