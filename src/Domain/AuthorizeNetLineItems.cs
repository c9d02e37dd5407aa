using System.Globalization;
using Hostpanel.Sdk.Plugins.Payment;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

/// <summary>
/// Builds the line items a token request carries, from the panel's own invoice
/// description. The lines are emitted only when they reconcile with the
/// requested amount to the cent; otherwise none are sent.
/// </summary>
internal static class AuthorizeNetLineItems
{
    private const int MaxLines = 30;
    private const int MaxNameLength = 31;
    private const int MaxDescriptionLength = 255;
    private const int QuantityDecimals = 4;

    /// <summary>
    /// The request's line items, or null when the description is missing, would need
    /// more than thirty lines, or does not sum to <paramref
    /// name="amountMinor" /> exactly — including any line the panel left unpriced.
    /// </summary>
    public static IReadOnlyList<AuthorizeNetLineItem>? From(
        IReadOnlyList<PaymentInvoiceLine>? lines,
        long amountMinor,
        AuthorizeNetCurrency currency)
    {
        if (lines is null || lines.Count == 0 || lines.Count > MaxLines)
        {
            return null;
        }

        var items = new List<AuthorizeNetLineItem>(lines.Count);
        // The running total is a decimal in minor units because quantities may be fractional. For
        // example, 2.5 × 400 adds 1000.
        var total = 0M;
        foreach (var line in lines)
        {
            var description = line.Description?.Trim();
            // A line with no description, no positive quantity or price, or more than four
            // quantity decimals voids the whole list rather than yielding a partial one.
            if (string.IsNullOrEmpty(description)
                || line.Quantity <= 0
                || line.UnitAmountMinor <= 0
                || decimal.Round(line.Quantity, QuantityDecimals) != line.Quantity)
            {
                return null;
            }

            total += line.Quantity * line.UnitAmountMinor;
            items.Add(new AuthorizeNetLineItem(
                (items.Count + 1).ToString(CultureInfo.InvariantCulture),
                AuthorizeNetText.Cut(description, MaxNameLength),
                AuthorizeNetText.Cut(description, MaxDescriptionLength),
                line.Quantity.ToString(CultureInfo.InvariantCulture),
                AuthorizeNetCurrencies.ToValueText(line.UnitAmountMinor, currency)));
        }

        // Equality must be exact. For example, 0.3333 × 100 gives 33.33, which can never equal a
        // whole amount, so such an invoice goes without lines.
        return total == amountMinor ? items : null;
    }
}
