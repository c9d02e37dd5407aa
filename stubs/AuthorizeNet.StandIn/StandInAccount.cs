// Part of the stand-in for Authorize.Net's API, which can't be reached from here.
namespace AuthorizeNet.StandIn;

/// <summary>The one merchant account the stand-in keeps.</summary>
public sealed record StandInAccount(
    string LoginId,
    string TransactionKey,
    string SignatureKey,
    bool IsTestMode,
    IReadOnlyList<string> Currencies);
