// Stand-in for the host panel's SDK (Hostpanel.Sdk.Plugins.Host), which can't be had here: only what the plug-in
// uses, written from its callers.
namespace Hostpanel.Sdk.Plugins.Host;

/// <summary>What the host offers a payment plug-in.</summary>
public interface IPluginHostPaymentApi
{
    /// <summary>Asks the host to read the order paid under <paramref name="reference"/> again.</summary>
    Task RequestOrderReadAsync(string reference, CancellationToken ct);
}
