using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

/// <summary>
/// The verification proof Authorize.Net attaches to its Automated Notification (webhook)
/// deliveries.
/// </summary>
internal static class AuthorizeNetWebhookSignature
{
    /// <summary>The header the gateway puts the signature on.</summary>
    public const string HeaderName = "X-ANET-Signature";

    /// <summary>The prefix Authorize.Net puts before the hex digest, so the algorithm is self-describing.</summary>
    public const string Prefix = "sha512=";

    /// <summary>The length of a SHA-512 digest in hex.</summary>
    public const int HexLength = 128;

    /// <summary>
    /// Computes what the gateway would have signed: the hex HMAC-SHA512 of the raw body, keyed with
    /// the signature key the merchant set on the gateway.
    /// </summary>
    /// <remarks>
    /// The key text is used as its UTF-8 bytes.
    /// </remarks>
    /// <param name="body">The raw request body, byte for byte as received.</param>
    /// <param name="signatureKey">The signature key shared with the gateway.</param>
    /// <returns>The header value the gateway would send for this body and key.</returns>
    public static string Compute(ReadOnlySpan<byte> body, string signatureKey)
    {
        var digest = HMACSHA512.HashData(Encoding.UTF8.GetBytes(signatureKey), body);
        // Convert.ToHexString always yields uppercase hex, which is why IsValid upper-cases the
        // presented digest.
        return Prefix + Convert.ToHexString(digest);
    }

    /// <summary>
    /// Checks a delivery's signature header against the body it arrived with.
    /// </summary>
    /// <remarks>
    /// The digest compare is constant-time over the upper-cased hex, so a genuine signature is not
    /// refused over letter case. Hex has exactly one uppercase spelling, so folding the presented
    /// digest to upper case loses nothing.
    /// </remarks>
    /// <param name="body">The raw request body, byte for byte as received.</param>
    /// <param name="header">The <c>X-ANET-Signature</c> header value, or <c>null</c> when absent.</param>
    /// <param name="signatureKey">The signature key shared with the gateway.</param>
    /// <returns>
    /// <c>true</c> only for a <c>sha512=</c> header whose digest matches; a missing, malformed, or
    /// wrong-digest header is <c>false</c>.
    /// </returns>
    public static bool IsValid(ReadOnlySpan<byte> body, string? header, string signatureKey)
    {
        // The length is counted in characters: 7 for the prefix plus 128 hex gives 135. The prefix
        // matches in any case, so "SHA512=" also passes.
        if (header is null || header.Length != Prefix.Length + HexLength ||
            !header.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var expected = Encoding.ASCII.GetBytes(Compute(body, signatureKey)[Prefix.Length..]);
        // A non-ASCII character passes the character-length check but encodes to more than one
        // UTF-8 byte, so the byte lengths differ and FixedTimeEquals returns false.
        var presented = Encoding.UTF8.GetBytes(header[Prefix.Length..].ToUpperInvariant());
        // Run time depends on the lengths only, not on where the first differing byte sits.
        return CryptographicOperations.FixedTimeEquals(expected, presented);
    }
}
