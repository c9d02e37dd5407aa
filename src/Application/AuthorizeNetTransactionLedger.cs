using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Application;

/// <summary>
/// Remembers which transaction Authorize.Net gave each pending reference, and
/// which references were voided by a refund.
/// </summary>
/// <remarks>
/// <para>
/// The host stores the reference it was handed and gives it back, but not the
/// transaction id, and the transaction is what a status request is made of.
/// The plugin keeps the link itself in the plugin store.
/// </para>
/// <para>
/// <see cref="MarkVoidedByRefundAsync"/> records that a reference was voided
/// by a refund, and <see cref="WasVoidedByRefundAsync"/> reads that back.
/// </para>
/// <para>
/// An entry is never deleted.
/// </para>
/// </remarks>
internal sealed class AuthorizeNetTransactionLedger
{
    /// <summary>
    /// The two prefixes keep the transaction link and the void mark for the same reference under
    /// separate keys, so neither can overwrite the other.
    /// </summary>
    private const string KeyPrefix = "authorizenet:transaction:";
    private const string VoidedKeyPrefix = "authorizenet:voided:";
    /// <summary>
    /// Only this exact value reads as voided. Any other stored text, or no entry at all, reads as
    /// not voided.
    /// </summary>
    private const string Marked = "1";

    private readonly IPluginStore _store;

    public AuthorizeNetTransactionLedger(IPluginStore store)
    {
        _store = store;
    }

    /// <summary>
    /// The transaction Authorize.Net gave this reference, or <c>null</c> when
    /// none was ever seen.
    /// </summary>
    public async Task<string?> FindAsync(string reference, CancellationToken ct)
    {
        var stored = await _store.GetAsync(KeyPrefix + reference, ct);
        // An absent entry, or one that is not a well-formed transaction id, comes back as null, so
        // the caller never gets a malformed id.
        return AuthorizeNetReferences.IsValidTransactionId(stored) ? stored : null;
    }

    /// <summary>Records which transaction this reference produced.</summary>
    public async Task RememberAsync(string reference, string transactionId, CancellationToken ct)
    {
        // Both values are checked before anything is written, so an entry can only ever hold a
        // well-formed reference and transaction id.
        if (!AuthorizeNetReferences.IsValidReference(reference)
            || !AuthorizeNetReferences.IsValidTransactionId(transactionId))
        {
            throw new ArgumentException(
                "The reference or the transaction id is not in a form that can be kept.");
        }

        await _store.SetAsync(KeyPrefix + reference, transactionId, ct);
    }

    /// <summary>
    /// Records that this reference was voided by a refund.
    /// </summary>
    public async Task MarkVoidedByRefundAsync(string reference, CancellationToken ct)
    {
        // Only a well-formed reference can be marked. The read side does not check the reference,
        // and a malformed one simply finds no mark.
        if (!AuthorizeNetReferences.IsValidReference(reference))
        {
            throw new ArgumentException(
                "The reference is not in a form that can be kept.", nameof(reference));
        }

        await _store.SetAsync(VoidedKeyPrefix + reference, Marked, ct);
    }

    /// <summary>Whether this reference was voided by a refund.</summary>
    public async Task<bool> WasVoidedByRefundAsync(string reference, CancellationToken ct)
    {
        var stored = await _store.GetAsync(VoidedKeyPrefix + reference, ct);
        return stored == Marked;
    }
}
