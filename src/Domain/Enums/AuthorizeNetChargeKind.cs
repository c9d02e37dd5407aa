namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;

/// <summary>
/// The ways Authorize.Net's answer to a profile charge comes.
/// </summary>
internal enum AuthorizeNetChargeKind
{
    /// <summary>
    /// The charge was approved.
    /// </summary>
    Approved = 1,

    /// <summary>
    /// The charge was declined.
    /// </summary>
    Declined = 2,

    /// <summary>
    /// The charge was held for review.
    /// </summary>
    Held = 3,
}
