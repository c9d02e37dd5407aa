namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

/// <summary>Cuts a string to a maximum length without leaving half of a surrogate pair behind.</summary>
internal static class AuthorizeNetText
{
    /// <summary>
    /// Returns <paramref name="text"/> unchanged when it already fits; otherwise cuts it at
    /// <paramref name="length"/>, stepping back one character when that would land between the two
    /// halves of a surrogate pair so the piece holds no orphaned high surrogate.
    /// </summary>
    public static string Cut(string text, int length)
    {
        if (text.Length <= length)
        {
            return text;
        }

        // Length must be at least 1 when the text is longer. Cutting "ab" plus one surrogate pair
        // at 3 lands after the high surrogate, so "ab" is returned.
        var end = char.IsHighSurrogate(text[length - 1]) ? length - 1 : length;
        return text[..end];
    }
}
