using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

/// <summary>
/// An Authorize.Net transaction: its status classification, its transaction ID,
/// and the raw status text.
/// </summary>
internal sealed record AuthorizeNetMatch(
    AuthorizeNetStatusKind Kind,
    string? TransactionId,
    string? RawStatus);
