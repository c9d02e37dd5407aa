namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

/// <summary>
/// The credentials that authenticate every Authorize.Net API request.
/// </summary>
internal sealed class AuthorizeNetCredentials
{
    /// <summary>Initialises the credential pair.</summary>
    public AuthorizeNetCredentials(string loginId, string transactionKey)
    {
        // Both values are required; a blank or whitespace-only ID or key throws here, so a
        // half-configured gateway fails when it is built instead of on its first API request.
        ArgumentException.ThrowIfNullOrWhiteSpace(loginId);
        ArgumentException.ThrowIfNullOrWhiteSpace(transactionKey);

        LoginId = loginId;
        TransactionKey = transactionKey;
    }

    /// <summary>The API login ID.</summary>
    public string LoginId { get; }

    /// <summary>The transaction key.</summary>
    public string TransactionKey { get; }

    /// <inheritdoc />
    /// <remarks>Masked so a stray log line can never carry the secret.</remarks>
    public override string ToString() => "AuthorizeNetCredentials { *** }";
}
