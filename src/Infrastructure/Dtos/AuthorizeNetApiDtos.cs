using System.Linq;
using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure.Json;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure.Dtos;

/// <summary>The merchant-details read's wire shape: the merchant's test mode, its currency list and
/// the gateway's result messages.</summary>
internal sealed record AuthorizeNetMerchantDetailsWire(
    [property: JsonPropertyName("isTestMode")] bool? IsTestMode,
    [property: JsonPropertyName("currencies")] System.Collections.Generic.IReadOnlyList<string>? Currencies,
    [property: JsonPropertyName("messages")] AuthorizeNetMessagesWire? Messages = null)
{
    /// <summary>The domain merchant details; null on a wire that omits <c>isTestMode</c>.</summary>
    public AuthorizeNetMerchantDetails? ToDomain()
    {
        // Test mode has no default, so a wire without it yields no merchant details at all.
        if (IsTestMode is not { } testMode)
        {
            return null;
        }

        // A missing currency list becomes empty, so the domain object always receives a list.
        return new AuthorizeNetMerchantDetails(testMode, Currencies ?? System.Array.Empty<string>());
    }
}

/// <summary>An order block on the wire: the invoice number.</summary>
internal sealed record AuthorizeNetOrderWire([property: JsonPropertyName("invoiceNumber")] string? InvoiceNumber);

/// <summary>A customer profile on the wire: the customer profile id and, where present, a payment
/// profile id. Both ids are read as text through <see cref="AuthorizeNetScalarTextConverter"/>.</summary>
internal sealed record AuthorizeNetProfileWire(
    [property: JsonPropertyName("customerProfileId")]
    [property: JsonConverter(typeof(AuthorizeNetScalarTextConverter))]
    string? CustomerProfileId,
    [property: JsonPropertyName("customerPaymentProfileId")]
    [property: JsonConverter(typeof(AuthorizeNetScalarTextConverter))]
    string? CustomerPaymentProfileId = null);

/// <summary>A saved payment profile on the wire: its id, whether it is the default, its payment
/// block and its billing block.</summary>
internal sealed record AuthorizeNetPaymentProfileWire(
    [property: JsonPropertyName("customerPaymentProfileId")]
    [property: JsonConverter(typeof(AuthorizeNetScalarTextConverter))]
    string? CustomerPaymentProfileId,
    [property: JsonPropertyName("defaultPaymentProfile")] bool? DefaultPaymentProfile = null,
    [property: JsonPropertyName("payment")] AuthorizeNetPaymentWire? Payment = null,
    [property: JsonPropertyName("billTo")] System.Text.Json.Nodes.JsonObject? BillTo = null)
{
    private const int CardDigits = 4;

    /// <summary>The domain payment profile; null when the id is missing or not a valid profile id.
    /// The card's last four characters are kept only when they are all ASCII digits.</summary>
    public Domain.AuthorizeNetPaymentProfile? ToDomain()
    {
        // A profile whose id fails the domain check is dropped whole, even when its card data
        // could be read.
        if (CustomerPaymentProfileId is not { } profileId || !Domain.AuthorizeNetReferences.IsValidProfileId(profileId))
        {
            return null;
        }

        AuthorizeNetCreditCardWire? card = Payment?.CreditCard;
        string? cardNumber = card?.CardNumber;
        // Both tests must pass: "4111111111111111" gives "1111", while "1111XXXX" or a
        // three-character number gives null rather than a partial value.
        string? lastFour = cardNumber is { Length: >= CardDigits }
            && cardNumber[^CardDigits..].All(char.IsAsciiDigit)
                ? cardNumber[^CardDigits..]
                : null;
        // A missing default flag counts the same as false; the card type and the billing block pass
        // through as read.
        return new Domain.AuthorizeNetPaymentProfile(profileId, lastFour, card?.CardType, DefaultPaymentProfile == true, BillTo);
    }
}

/// <summary>A payment profile's payment block on the wire: its credit card.</summary>
internal sealed record AuthorizeNetPaymentWire([property: JsonPropertyName("creditCard")] AuthorizeNetCreditCardWire? CreditCard);
