namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

/// <summary>A supported currency: the ISO-4217 alpha code and its numeric code.</summary>
internal sealed record AuthorizeNetCurrency(string Alpha, string Numeric);
