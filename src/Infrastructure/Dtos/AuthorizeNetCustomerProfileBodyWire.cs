using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure.Dtos;

/// <summary>Profile object returned by <c>getCustomerProfileRequest</c>.</summary>
internal sealed record AuthorizeNetCustomerProfileBodyWire(
    [property: JsonPropertyName("paymentProfiles")] IReadOnlyList<AuthorizeNetPaymentProfileWire>? PaymentProfiles);
