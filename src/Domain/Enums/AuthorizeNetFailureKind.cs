namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;

/// <summary>The ways a call to Authorize.Net can fail.</summary>
public enum AuthorizeNetFailureKind
{
    /// <summary>Authorize.Net refused the request.</summary>
    Refused = 1,

    /// <summary>The endpoint answered, but not with a success status.</summary>
    HttpStatus = 2,

    /// <summary>The endpoint's answer could not be used.</summary>
    UnusableAnswer = 3,

    /// <summary>A list was longer than allowed.</summary>
    ListTooLong = 4,

    /// <summary>The endpoint could not be reached.</summary>
    Unreachable = 5,

    /// <summary>Nothing answered in time.</summary>
    TimedOut = 6,
}
