using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

/// <summary>
/// A confirmed Authorize.Net charge: its kind and its transaction ID.
/// </summary>
internal sealed record AuthorizeNetCharge(AuthorizeNetChargeKind Kind, string? TransactionId);
