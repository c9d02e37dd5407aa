namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;

/// <summary>
/// Where a transaction stands, as named by Authorize.Net's transaction details.
/// </summary>
internal enum AuthorizeNetTransactionStatus
{
    /// <summary>A status name that is not recognised.</summary>
    Unknown = 1,

    /// <summary>Authorized and awaiting capture by the merchant.</summary>
    AuthorizedPendingCapture,

    /// <summary>Captured and awaiting settlement.</summary>
    CapturedPendingSettlement,

    /// <summary>A communication error occurred.</summary>
    CommunicationError,

    /// <summary>A refund that settled.</summary>
    RefundSettledSuccessfully,

    /// <summary>A refund awaiting settlement.</summary>
    RefundPendingSettlement,

    /// <summary>Approved after review.</summary>
    ApprovedReview,

    /// <summary>The bank declined.</summary>
    Declined,

    /// <summary>The transaction could not be voided.</summary>
    CouldNotVoid,

    /// <summary>The authorization lapsed before capture.</summary>
    Expired,

    /// <summary>A general error.</summary>
    GeneralError,

    /// <summary>Failed review.</summary>
    FailedReview,

    /// <summary>Settled.</summary>
    SettledSuccessfully,

    /// <summary>Settlement failed.</summary>
    SettlementError,

    /// <summary>Under review.</summary>
    UnderReview,

    /// <summary>Cancelled.</summary>
    Voided,

    /// <summary>Held by the fraud filter pending review.</summary>
    FdsPendingReview,

    /// <summary>An authorization held by the fraud filter pending review.</summary>
    FdsAuthorizedPendingReview,

    /// <summary>Returned.</summary>
    ReturnedItem,
}
