using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure.Exceptions;

/// <summary>Raised when Authorize.Net does not accept a request.</summary>
public sealed class AuthorizeNetApiException : Exception
{
    /// <summary>Initializes a new instance of the <see cref="AuthorizeNetApiException" /> class.</summary>
    /// <param name="operation">The action that failed.</param>
    /// <param name="kind">What went wrong.</param>
    /// <param name="httpStatus">The transport status, when there is one.</param>
    /// <param name="code">Authorize.Net's own result code, when there is one.</param>
    /// <param name="refusal">The processor's own answer to a payment it refused to take, when there is one.</param>
    public AuthorizeNetApiException(
        string operation,
        AuthorizeNetFailureKind kind,
        System.Net.HttpStatusCode? httpStatus = null,
        string? code = null,
        AuthorizeNetRefusal? refusal = null)
        : base(BuildMessage(operation, kind, httpStatus, code))
    {
        // The refusal is kept only as a property and stays null unless the caller passes one.
        Refusal = refusal;
        Kind = kind;
        HttpStatus = httpStatus;
        Code = code;
    }

    /// <summary>Gets what went wrong.</summary>
    public AuthorizeNetFailureKind Kind { get; }

    /// <summary>Gets the transport status.</summary>
    public System.Net.HttpStatusCode? HttpStatus { get; }

    /// <summary>Gets the processor's own answer to a payment it refused to take.</summary>
    public AuthorizeNetRefusal? Refusal { get; }

    /// <summary>Gets Authorize.Net's own result code.</summary>
    public string? Code { get; }

    /// <summary>Builds the exception message.</summary>
    /// <param name="operation">The action that failed.</param>
    /// <param name="kind">What went wrong.</param>
    /// <param name="httpStatus">The transport status, when there is one.</param>
    /// <param name="code">Authorize.Net's own result code, when there is one.</param>
    /// <returns>The message text.</returns>
    private static string BuildMessage(
        string operation,
        AuthorizeNetFailureKind kind,
        System.Net.HttpStatusCode? httpStatus,
        string? code)
    {
        // The status is written as its number, e.g. 502 gives " HTTP 502". A null status or an
        // empty code adds nothing to the message.
        var status = httpStatus is null ? string.Empty : $" HTTP {(int)httpStatus}";
        var detail = string.IsNullOrEmpty(code) ? string.Empty : " " + code;
        // With operation "refund", status 502 and code "E1", the message reads "Authorize.Net
        // refund failed: <kind> HTTP 502 E1.". The refusal never appears in the message.
        return $"Authorize.Net {operation} failed: {kind}{status}{detail}.";
    }
}
