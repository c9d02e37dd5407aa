using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

/// <summary>
/// Reads Authorize.Net's transactionStatus vocabulary into this plug-in's classes — the parsing
/// sibling of <see cref="AuthorizeNetResponseCodes"/>. A value outside the known list stays
/// unknown rather than claiming a value it does not have.
/// </summary>
internal static class AuthorizeNetStatuses
{
    // Case is ignored, so a word whose case was changed in transit reads the same as the plain one.
    private static readonly Dictionary<string, AuthorizeNetTransactionStatus> Words =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["authorizedPendingCapture"] = AuthorizeNetTransactionStatus.AuthorizedPendingCapture,
            ["capturedPendingSettlement"] = AuthorizeNetTransactionStatus.CapturedPendingSettlement,
            ["communicationError"] = AuthorizeNetTransactionStatus.CommunicationError,
            ["refundSettledSuccessfully"] = AuthorizeNetTransactionStatus.RefundSettledSuccessfully,
            ["refundPendingSettlement"] = AuthorizeNetTransactionStatus.RefundPendingSettlement,
            ["approvedReview"] = AuthorizeNetTransactionStatus.ApprovedReview,
            ["declined"] = AuthorizeNetTransactionStatus.Declined,
            ["couldNotVoid"] = AuthorizeNetTransactionStatus.CouldNotVoid,
            ["expired"] = AuthorizeNetTransactionStatus.Expired,
            ["generalError"] = AuthorizeNetTransactionStatus.GeneralError,
            ["failedReview"] = AuthorizeNetTransactionStatus.FailedReview,
            ["settledSuccessfully"] = AuthorizeNetTransactionStatus.SettledSuccessfully,
            ["settlementError"] = AuthorizeNetTransactionStatus.SettlementError,
            ["underReview"] = AuthorizeNetTransactionStatus.UnderReview,
            ["voided"] = AuthorizeNetTransactionStatus.Voided,
            ["FDSPendingReview"] = AuthorizeNetTransactionStatus.FdsPendingReview,
            ["FDSAuthorizedPendingReview"] = AuthorizeNetTransactionStatus.FdsAuthorizedPendingReview,
            ["returnedItem"] = AuthorizeNetTransactionStatus.ReturnedItem,
        };

    /// <summary>
    /// What a transaction's status means for the payment: <see cref="AuthorizeNetStatusKind.Paid"/>
    /// once captured or settled (CapturedPendingSettlement, SettledSuccessfully),
    /// <see cref="AuthorizeNetStatusKind.Refund"/> for a refund's own statuses,
    /// <see cref="AuthorizeNetStatusKind.Declined"/> once it has been declined, expired, errored,
    /// failed review or been voided, and <see cref="AuthorizeNetStatusKind.Pending"/> for anything
    /// else, including an unknown status.
    /// </summary>
    public static AuthorizeNetStatusKind Classify(string? raw) =>
        Parse(raw) switch
        {
            AuthorizeNetTransactionStatus.CapturedPendingSettlement
                or AuthorizeNetTransactionStatus.SettledSuccessfully
                => AuthorizeNetStatusKind.Paid,
            AuthorizeNetTransactionStatus.Declined
                or AuthorizeNetTransactionStatus.Expired
                or AuthorizeNetTransactionStatus.GeneralError
                or AuthorizeNetTransactionStatus.FailedReview
                or AuthorizeNetTransactionStatus.Voided
                => AuthorizeNetStatusKind.Declined,
            AuthorizeNetTransactionStatus.RefundSettledSuccessfully
                or AuthorizeNetTransactionStatus.RefundPendingSettlement
                => AuthorizeNetStatusKind.Refund,

            _ => AuthorizeNetStatusKind.Pending,
        };

    /// <summary>
    /// Whether a status means the collected money was reversed rather than refunded:
    /// SettlementError, Voided and ReturnedItem.
    /// </summary>
    public static bool IsReversal(string? raw) =>
        Parse(raw) is AuthorizeNetTransactionStatus.SettlementError
            or AuthorizeNetTransactionStatus.Voided
            or AuthorizeNetTransactionStatus.ReturnedItem;

    /// <summary>Parses one status word, or <see cref="AuthorizeNetTransactionStatus.Unknown"/>.</summary>
    public static AuthorizeNetTransactionStatus Parse(string? raw) =>
        raw is not null && Words.TryGetValue(raw, out var status)
            ? status
            : AuthorizeNetTransactionStatus.Unknown;
}
