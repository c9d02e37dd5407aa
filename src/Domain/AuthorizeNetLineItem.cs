namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

/// <summary>
/// One purchased line of an Accept Hosted order: its identifier, name,
/// description, quantity and unit price. The price is the per-unit amount,
/// never the extended total.
/// </summary>
internal sealed record AuthorizeNetLineItem(
    string ItemId,
    string Name,
    string Description,
    string Quantity,
    string UnitPrice);
