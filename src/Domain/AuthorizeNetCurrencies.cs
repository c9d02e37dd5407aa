using Hostpanel.Sdk.Plugins.Payment;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

/// <summary>
/// The currencies the panel accepts for a charge, each with its ISO alpha code
/// and its three-digit numeric code.
/// </summary>
internal static class AuthorizeNetCurrencies
{
    /// <summary>
    /// Each entry pairs an alpha code with the numeric code that is handed to PluginMoney for
    /// conversion. A currency left out of this list makes FromAlpha return null.
    /// </summary>
    private static readonly AuthorizeNetCurrency[] Supported =
    [
        new AuthorizeNetCurrency("AUD", "036"),
        new AuthorizeNetCurrency("CAD", "124"),
        new AuthorizeNetCurrency("DKK", "208"),
        new AuthorizeNetCurrency("EUR", "978"),
        new AuthorizeNetCurrency("GBP", "826"),
        new AuthorizeNetCurrency("NOK", "578"),
        new AuthorizeNetCurrency("NZD", "554"),
        new AuthorizeNetCurrency("PLN", "985"),
        new AuthorizeNetCurrency("SEK", "752"),
        new AuthorizeNetCurrency("USD", "840")
    ];

    /// <summary>Resolves an ISO alpha code, matched without case.</summary>
    public static AuthorizeNetCurrency? FromAlpha(string alpha) =>
        Supported.FirstOrDefault(c => string.Equals(c.Alpha, alpha, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The decimal amount text sent to the gateway. Throws on a non-positive amount.
    /// </summary>
    public static string ToValueText(long amountMinor, AuthorizeNetCurrency currency)
    {
        ArgumentNullException.ThrowIfNull(currency);
        // Zero is rejected along with negative amounts. The gateway is never sent an empty charge.
        if (amountMinor <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amountMinor), amountMinor, "An amount must be positive.");
        }

        return PluginMoney.ToDecimalText(amountMinor, currency.Numeric);
    }

    /// <summary>
    /// Parses a decimal amount to minor units, or null for text that is not a
    /// positive amount.
    /// </summary>
    public static long? ToMinor(string? value, AuthorizeNetCurrency currency)
    {
        ArgumentNullException.ThrowIfNull(currency);
        if (value is null)
        {
            return null;
        }

        // Malformed or out-of-range text yields null instead of an exception, so callers only need
        // a null check.
        try
        {
            var minor = PluginMoney.ToMinorUnits(value, currency.Numeric);
            // A zero or negative result is folded into null, which matches the positive-only rule
            // ToValueText enforces in the other direction.
            return minor > 0 ? minor : null;
        }
        catch (FormatException)
        {
            return null;
        }
        catch (OverflowException)
        {
            return null;
        }
    }
}
