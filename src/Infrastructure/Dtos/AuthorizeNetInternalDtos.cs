using System.Linq;
using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure.Json;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure.Dtos;

/// <summary>
/// A response whose only payload read is the gateway's <c>messages</c> block.
/// </summary>
internal sealed record AuthorizeNetMessagesOnlyWire([property: JsonPropertyName("messages")] AuthorizeNetMessagesWire? Messages);

/// <summary>
/// The gateway's <c>messages</c> object: the result verdict and its message list.
/// </summary>
/// <param name="ResultCode">The "Ok"/"Error" verdict.</param>
/// <param name="Message">The verdict's message list.</param>
internal sealed record AuthorizeNetMessagesWire(
    [property: JsonPropertyName("resultCode")] string ResultCode,
    [property: JsonPropertyName("message")] System.Collections.Generic.IReadOnlyList<AuthorizeNetMessageWire>? Message = null)
{
    /// <summary>
    /// Compared ordinally, so only the exact spelling "Ok" means success; "OK", "ok" or a missing
    /// result code all read as failure.
    /// </summary>
    private const string OkResult = "Ok";

    /// <summary>True when the response reports success.</summary>
    public bool IsOk => string.Equals(ResultCode, OkResult, System.StringComparison.Ordinal);

    /// <summary>The first message code carried by the response, or <c>null</c> when there is none.</summary>
    public string? FirstCode => Message?.FirstOrDefault()?.Code;
}

/// <summary>One <c>message</c> entry; only its code is read.</summary>
internal sealed record AuthorizeNetMessageWire([property: JsonPropertyName("code")] string Code);
