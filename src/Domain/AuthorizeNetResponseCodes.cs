/*
 * Maps one code string to a refusal class through a single lookup table, and TryClassify is the
 * only way in. The table mixes two key shapes in one dictionary: "E" followed by five digits, and
 * bare numbers. A code must match a key exactly, so "02" is not read as "2" and stays
 * unclassified. Several codes share one class; for example "E00005" and "13" both give
 * Credentials.
 */
using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

/// <summary>
/// Reads Authorize.Net's documented response codes into this plug-in's refusal classes. A code
/// outside the table is left unclassified.
/// Whether the refusal matched the request or the current state of the merchant's account is
/// what tells the caller whether a changed request or a changed configuration can succeed.
/// </summary>
internal static class AuthorizeNetResponseCodes
{
    /// <summary>Classifies a documented response code, or returns false for any other value.</summary>
    public static bool TryClassify(string? code, out AuthorizeNetRefusal refusal)
    {
        // The out value must be set on every path. When code is null the lookup is skipped, so
        // this is what the caller gets alongside false; callers should read refusal only when the
        // result is true.
        refusal = default;
        // Null is ruled out before the lookup because a dictionary throws on a null key, so null
        // returns false instead of an exception.
        return code is not null && Documented.TryGetValue(code, out refusal);
    }

    /// <summary>
    /// Keys compare ordinally, so "e00005" or " 13" with a leading space is unclassified. The field
    /// is declared after the method, but it is still filled before TryClassify can first run.
    /// </summary>
    private static readonly Dictionary<string, AuthorizeNetRefusal> Documented = new(StringComparer.Ordinal)
    {
        ["E00001"] = AuthorizeNetRefusal.Temporary,
        ["E00003"] = AuthorizeNetRefusal.InvalidRequest,
        ["E00005"] = AuthorizeNetRefusal.Credentials,
        ["E00006"] = AuthorizeNetRefusal.Credentials,
        ["E00007"] = AuthorizeNetRefusal.Credentials,
        ["E00008"] = AuthorizeNetRefusal.Credentials,
        ["E00009"] = AuthorizeNetRefusal.Credentials,
        ["E00010"] = AuthorizeNetRefusal.Credentials,
        ["E00011"] = AuthorizeNetRefusal.Credentials,

        ["E00013"] = AuthorizeNetRefusal.InvalidRequest,
        ["E00014"] = AuthorizeNetRefusal.InvalidRequest,
        ["E00015"] = AuthorizeNetRefusal.InvalidRequest,
        ["E00016"] = AuthorizeNetRefusal.InvalidRequest,
        ["E00027"] = AuthorizeNetRefusal.Rejected,
        ["E00040"] = AuthorizeNetRefusal.NotFound,
        ["E00041"] = AuthorizeNetRefusal.InvalidRequest,
        ["E00049"] = AuthorizeNetRefusal.Temporary,
        ["E00053"] = AuthorizeNetRefusal.Temporary,
        ["E00059"] = AuthorizeNetRefusal.Credentials,
        ["E00060"] = AuthorizeNetRefusal.InvalidRequest,
        ["E00066"] = AuthorizeNetRefusal.InvalidRequest,
        ["E00094"] = AuthorizeNetRefusal.InvalidRequest,

        ["2"] = AuthorizeNetRefusal.Rejected,
        ["3"] = AuthorizeNetRefusal.Rejected,
        ["4"] = AuthorizeNetRefusal.Rejected,
        ["5"] = AuthorizeNetRefusal.InvalidRequest,
        ["11"] = AuthorizeNetRefusal.Duplicate,
        ["13"] = AuthorizeNetRefusal.Credentials,
        ["15"] = AuthorizeNetRefusal.NotFound,
        ["16"] = AuthorizeNetRefusal.NotFound,
        ["19"] = AuthorizeNetRefusal.Temporary,
        ["20"] = AuthorizeNetRefusal.Temporary,
        ["21"] = AuthorizeNetRefusal.Temporary,
        ["22"] = AuthorizeNetRefusal.Temporary,
        ["23"] = AuthorizeNetRefusal.Temporary,
        ["25"] = AuthorizeNetRefusal.Temporary,
        ["26"] = AuthorizeNetRefusal.Temporary,
        ["32"] = AuthorizeNetRefusal.Credentials,
        ["47"] = AuthorizeNetRefusal.InvalidRequest,

        ["49"] = AuthorizeNetRefusal.InvalidRequest,

        ["50"] = AuthorizeNetRefusal.NotRefundable,
        ["51"] = AuthorizeNetRefusal.NotRefundable,
        ["54"] = AuthorizeNetRefusal.NotRefundable,
        ["55"] = AuthorizeNetRefusal.NotRefundable,

        ["57"] = AuthorizeNetRefusal.Temporary,
        ["58"] = AuthorizeNetRefusal.Temporary,
        ["59"] = AuthorizeNetRefusal.Temporary,
        ["60"] = AuthorizeNetRefusal.Temporary,
    };
}
