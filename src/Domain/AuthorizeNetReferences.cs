using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

/// <summary>
/// Checks and builds the merchant-assigned references sent to the provider. A payment reference
/// is at most 20 letters, digits, dashes, dots or underscores; a transaction id is at most 20
/// digits and not all zeros. Generated references are a one-letter prefix followed by a shortened
/// SHA-256 digest, so they are stable for the same input and fit the 20-character cap.
/// </summary>
internal static class AuthorizeNetReferences
{
    public const int MaxReferenceLength = 20;

    private const int MaxTransactionIdLength = 20;

    private const char RefundPrefix = 'R';

    private const char ChargePrefix = 'C';

    private const char CustomerPrefix = 'U';

    /// <summary>
    /// Nineteen hex characters plus the one-letter prefix make exactly MaxReferenceLength (20). The
    /// same length serves refund, charge and customer references.
    /// </summary>
    private const int DigestLength = 19;

    /// <summary>Whether a value is an acceptable payment reference.</summary>
    public static bool IsValidReference(string? reference) =>
        !string.IsNullOrEmpty(reference)
        && reference.Length <= MaxReferenceLength
        && reference.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>Whether a value is an acceptable transaction id for a refund or void by reference.</summary>
    public static bool IsValidTransactionId(string? transactionId) =>
        !string.IsNullOrEmpty(transactionId)
        && transactionId.Length <= MaxTransactionIdLength
        && transactionId.All(char.IsAsciiDigit)
        && transactionId.Any(c => c is not '0');

    /// <summary>The merchant reference sent with a refund, derived from the refund id.</summary>
    public static string ForRefund(string refundId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(refundId);

        // The prefix keeps a refund reference apart from a charge reference built from the same
        // text: "k" gives "R" and "C" in front of the same 19 digest characters.
        return $"{RefundPrefix}{Digest(refundId)}";
    }

    /// <summary>
    /// The merchant reference sent with a charge, derived from its idempotency key so a repeated
    /// attempt carries the same reference.
    /// </summary>
    public static string ForCharge(string idempotencyKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(idempotencyKey);

        return $"{ChargePrefix}{Digest(idempotencyKey)}";
    }

    /// <summary>
    /// The provider's merchantCustomerId for a hosted customer: the seller's own account identifier
    /// when it is usable as one (letters and digits, at most 20 characters), otherwise a stable hash
    /// of it.
    /// </summary>
    public static string ForCustomer(string clientReference)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientReference);

        // A digest-based id also holds only letters and digits in 20 characters, so either branch
        // yields a valid customer id.
        return AuthorizeNetPayers.UsableCustomerId(clientReference) ?? $"{CustomerPrefix}{Digest(clientReference)}";
    }

    /// <summary>
    /// Whether a value reads as a profile id the provider issues: the same digits-only shape as a
    /// transaction id.
    /// </summary>
    public static bool IsValidProfileId(string? profileId) => IsValidTransactionId(profileId);

    private static string Digest(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // Lower-case hex holds only 0-9 and a-f, so every generated reference passes
        // IsValidReference. Hashing the UTF-8 bytes makes the same text give the same reference on
        // every run.
        var digest = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        return digest[..DigestLength];
    }
}
