namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;

/// <summary>
/// Which of Authorize.Net's two environments a request is sent to.
/// </summary>
internal enum AuthorizeNetMode
{
    /// <summary>The developer sandbox.</summary>
    Sandbox = 1,

    /// <summary>The live gateway.</summary>
    Production = 2,
}
