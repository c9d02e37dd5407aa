namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;

/// <summary>
/// Why Authorize.Net refused a request.
/// </summary>
public enum AuthorizeNetRefusal
{
    /// <summary>The merchant's login is wrong or its account is inactive.</summary>
    Credentials = 1,

    /// <summary>The request is shaped wrongly — a missing or malformed field.</summary>
    InvalidRequest = 2,

    /// <summary>No transaction exists for the reference named.</summary>
    NotFound = 3,

    /// <summary>The account's own permissions refuse the request.</summary>
    Rejected = 5,

    /// <summary>The transaction cannot be refunded.</summary>
    NotRefundable = 6,

    /// <summary>
    /// The request duplicates an earlier transaction.
    /// </summary>
    Duplicate = 7,

    /// <summary>The refusal is temporary and the same request may succeed when retried.</summary>
    Temporary = 4,
}
