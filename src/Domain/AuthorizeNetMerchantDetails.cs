namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

/// <summary>
/// What is known about the merchant's Authorize.Net account: whether it runs in the sandbox and
/// which currencies it settles in.
/// </summary>
/// <param name="IsTestMode">Whether the merchant is in Authorize.Net's sandbox.</param>
/// <param name="Currencies">Currency codes the merchant is set up to settle in.</param>
internal sealed record AuthorizeNetMerchantDetails(bool IsTestMode, IReadOnlyList<string> Currencies);
