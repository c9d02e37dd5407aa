// Stand-in for the host panel's SDK (Hostpanel.Sdk.Plugins.Enums), which can't be had here: only
// what the plug-in uses, written from its callers.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>Where a payment stands, as the host records it.</summary>
public enum GatewayPaymentState
{
    /// <summary>Nothing is captured yet.</summary>
    Pending,

    /// <summary>The money is captured.</summary>
    Paid,

    /// <summary>The payment was declined.</summary>
    Declined,

    /// <summary>The payment was abandoned or refused.</summary>
    Cancelled,

    /// <summary>The money went back to the payer.</summary>
    Refunded,
}

/// <summary>How a plug-in's connection stands.</summary>
public enum PluginHealth
{
    /// <summary>It works.</summary>
    Healthy,

    /// <summary>It works, but something will fail later.</summary>
    Warning,

    /// <summary>It does not work.</summary>
    Unhealthy,
}

/// <summary>How a charge of a stored card ended.</summary>
public enum StoredChargeOutcome
{
    /// <summary>The money is taken.</summary>
    Charged,

    /// <summary>Not decided yet.</summary>
    Pending,

    /// <summary>Refused.</summary>
    Declined,
}

/// <summary>The part of the host a plug-in call arrives through.</summary>
public enum PluginArea
{
    /// <summary>A notification from a provider.</summary>
    Webhook,
}

/// <summary>The HTTP method of a plug-in call.</summary>
public enum PluginRouteMethod
{
    /// <summary>POST.</summary>
    Post,
}

/// <summary>Why an outgoing request of a plug-in did not complete.</summary>
public enum PluginHttpFault
{
    /// <summary>No connection could be made.</summary>
    Unreachable,

    /// <summary>No answer came in time.</summary>
    TimedOut,

    /// <summary>The answer came from elsewhere or was too large.</summary>
    UnusableAnswer,
}
