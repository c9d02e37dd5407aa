namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;

/// <summary>
/// Which status a notification's event resolves to.
/// </summary>
internal enum AuthorizeNetStatusKind
{
    /// <summary>A charge awaits settlement or is under review.</summary>
    Pending = 1,

    /// <summary>A charge settled.</summary>
    Paid = 2,

    /// <summary>A charge failed.</summary>
    Declined = 3,

    /// <summary>The transaction was refunded.</summary>
    Refund = 4,
}
