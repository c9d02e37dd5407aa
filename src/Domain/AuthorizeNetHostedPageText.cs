namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

/// <summary>
/// The two hosted-page button labels.
/// </summary>
internal sealed record AuthorizeNetHostedPageText(string Return, string Cancel);
