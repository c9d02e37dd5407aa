namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

/// <summary>
/// The buttons drawn on Authorize.Net's hosted payment page, resolved from the
/// viewer's language. An unknown tag falls back to English.
/// </summary>
internal static class AuthorizeNetHostedPageTexts
{
    private const string FallbackLanguage = "en";

    /// <summary>
    /// Keys are lowercase primary subtags compared ordinally. New entries must use lowercase keys,
    /// because lookups depend on the lowercasing below.
    /// </summary>
    private static readonly Dictionary<string, AuthorizeNetHostedPageText> Texts =
        new(StringComparer.Ordinal)
        {
            ["en"] = new("Continue", "Cancel"),
            ["ru"] = new("Продолжить", "Отмена"),
            ["hy"] = new("Շարունակել", "Չեղարկել"),
            ["de"] = new("Weiter", "Abbrechen"),
            ["fr"] = new("Continuer", "Annuler"),
            ["es"] = new("Continuar", "Cancelar"),
            ["it"] = new("Continua", "Annulla"),
            ["pt"] = new("Continuar", "Cancelar"),
            ["nl"] = new("Doorgaan", "Annuleren"),
            ["pl"] = new("Kontynuuj", "Anuluj")
        };

    /// <summary>
    /// The labels for a viewer language: the primary subtag of a language tag
    /// or a culture name, matched without case against the supported
    /// languages, English otherwise — never an exception.
    /// </summary>
    public static AuthorizeNetHostedPageText For(string? language)
    {
        if (string.IsNullOrWhiteSpace(language))
        {
            return Texts[FallbackLanguage];
        }

        var trimmed = language.Trim();
        var separator = trimmed.IndexOfAny(['-', '_']);
        // For example, " pt-BR " trims to "pt-BR", is cut at the hyphen to "pt", and matches.
        // "zh_Hant" is cut to "zh", which is absent, so it falls back to English.
        var primary = (separator < 0 ? trimmed : trimmed[..separator]).ToLowerInvariant();

        return Texts.TryGetValue(primary, out var text) ? text : Texts[FallbackLanguage];
    }
}
