using System.Linq;
namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

/// <summary>
/// Reshapes what a payment holds about its payer into what an Authorize.Net request may carry.
/// Every value is trimmed first; a name is cut at the provider's maximum, while any other value
/// that does not fit the provider's rules is left out instead of sent.
/// </summary>
internal static class AuthorizeNetPayers
{
    private const int MaxNameLength = 50;

    private const int MaxPhoneLength = 25;

    private const int MaxCustomerIdLength = 20;

    private const int CountryCodeLength = 2;

    /// <summary>
    /// Splits a display name into first and last at its final space, or returns null when the
    /// name offers nothing. A single-word name is the last name. Both parts are cut at the
    /// provider's maximum.
    /// </summary>
    public static AuthorizeNetBillingName? SplitName(string? name)
    {
        var trimmed = name?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        // Splitting at the last space keeps the earlier words together as the first name: "Ana Lu
        // Ruiz" gives "Ana Lu" and "Ruiz". TrimEnd drops the extra space of "Lu  Ruiz".
        var space = trimmed.LastIndexOf(' ');
        return space >= 0
            ? new AuthorizeNetBillingName(
                Cut(trimmed[..space].TrimEnd()),
                Cut(trimmed[(space + 1)..]))
            : new AuthorizeNetBillingName(null, Cut(trimmed));
    }

    /// <summary>Returns the phone when it fits the provider's cap, otherwise null.</summary>
    public static string? UsablePhone(string? phone)
    {
        var trimmed = phone?.Trim();
        // An overlong phone is dropped rather than cut like a name.
        return string.IsNullOrEmpty(trimmed) || trimmed.Length > MaxPhoneLength ? null : trimmed;
    }

    /// <summary>
    /// Returns the country as the provider's two-letter code in upper case, or null when it is not
    /// two ASCII letters.
    /// </summary>
    public static string? UsableCountry(string? country)
    {
        var trimmed = country?.Trim();
        // IsAsciiLetter rejects accented letters, so the result is always two of A-Z: "us" becomes
        // "US", and "usa" gives null.
        return trimmed is not null
            && trimmed.Length == CountryCodeLength
            && trimmed.All(char.IsAsciiLetter)
                ? trimmed.ToUpperInvariant()
                : null;
    }

    /// <summary>
    /// Returns the caller's account identifier when it doubles as a provider customer id, or null.
    /// A customer id allows only letters and digits in at most 20 characters, so an identifier
    /// outside that shape is this plug-in's to stand in for.
    /// </summary>
    public static string? UsableCustomerId(string? customerRef)
    {
        var trimmed = customerRef?.Trim();
        // An identifier with a dash, such as "acct-42", returns null, and ForCustomer then hashes
        // it instead.
        return string.IsNullOrEmpty(trimmed)
            || trimmed.Length > MaxCustomerIdLength
            || !trimmed.All(char.IsAsciiLetterOrDigit)
                ? null
                : trimmed;
    }

    private static string Cut(string part) => AuthorizeNetText.Cut(part, MaxNameLength);
}
