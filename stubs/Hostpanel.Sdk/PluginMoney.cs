// Stand-in for the host panel's SDK (Hostpanel.Sdk.Plugins.Payment.PluginMoney), which can't be had
// here: the two conversions the plug-in calls, written from its callers.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>Converts amounts between minor units and decimal text by the currency's ISO 4217 digits.</summary>
public static partial class PluginMoney
{
    /// <summary>The minor-unit digits of the currencies, by numeric code.</summary>
    private static readonly Dictionary<string, int> MinorDigits = new(StringComparer.Ordinal)
    {
        ["036"] = 2, ["124"] = 2, ["208"] = 2, ["978"] = 2, ["826"] = 2,
        ["578"] = 2, ["554"] = 2, ["985"] = 2, ["752"] = 2, ["840"] = 2,
    };

    /// <summary>Invariant decimal text of an amount in minor units: 1250 in "840" gives "12.50".</summary>
    public static string ToDecimalText(long minor, string numericCode)
    {
        var digits = DigitsOf(numericCode);
        return (minor / Scale(digits)).ToString("F" + digits, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The minor units of a plain decimal text: "12.5" in "840" gives 1250. Text that is not a plain
    /// number, or has more decimals than the currency, throws FormatException; past a long,
    /// OverflowException.
    /// </summary>
    public static long ToMinorUnits(string text, string numericCode)
    {
        var digits = DigitsOf(numericCode);
        var match = PlainNumber().Match(text);
        if (!match.Success || match.Groups["fraction"].Length > digits)
        {
            throw new FormatException($"'{text}' is not an amount in currency {numericCode}.");
        }

        return checked((long)(decimal.Parse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture) * Scale(digits)));
    }

    private static int DigitsOf(string numericCode) => MinorDigits.TryGetValue(numericCode, out var digits)
        ? digits
        : throw new ArgumentException($"'{numericCode}' is not a known currency code.", nameof(numericCode));

    private static decimal Scale(int digits) => (decimal)Math.Pow(10, digits);

    [GeneratedRegex(@"^-?[0-9]+(\.(?<fraction>[0-9]+))?$")]
    private static partial Regex PlainNumber();
}
