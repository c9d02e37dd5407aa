namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure.Configuration;

/// <summary>
/// The keys this plugin owns in the panel's plugin configuration.
/// </summary>
internal static class AuthorizeNetConfigKeys
{
    /// <summary>
    /// Each environment keeps its own pair of login id and transaction key, one pair for Sandbox
    /// and one for Production.
    /// </summary>
    public const string SandboxLoginId = "sandbox_login_id";
    public const string SandboxTransactionKey = "sandbox_transaction_key";
    public const string ProductionLoginId = "production_login_id";
    public const string ProductionTransactionKey = "production_transaction_key";

    /// <summary>
    /// The sandbox environment's webhook signature key.
    /// </summary>
    public const string SandboxSignatureKey = "sandbox_signature_key";

    /// <summary>
    /// The live environment's webhook signature key.
    /// </summary>
    public const string ProductionSignatureKey = "production_signature_key";
    /// <summary>
    /// Names the environment, Sandbox or Production, that requests are sent to.
    /// </summary>
    public const string Mode = "mode";
    public const string Currency = "currency";
}
