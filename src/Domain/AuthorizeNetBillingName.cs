namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

/// <summary>The first and last name carried on a hosted-page charge.</summary>
internal sealed record AuthorizeNetBillingName(string? FirstName, string LastName);
