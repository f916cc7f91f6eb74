namespace WelleZo;

/// <summary>
/// One icon the tag icon picker offers: the name stored in the vault and its Segoe glyph.
/// </summary>
internal sealed record NativeIconOption(string Name, string Glyph, bool IsSelected);

/// <summary>
/// Maps the icon names stored on folders and tags to Segoe Fluent glyphs. Names are matched
/// without regard to case; an unknown or blank name gets the caller's fallback.
/// </summary>
internal static class NativeIconCatalog
{
    static readonly (string Name, string Glyph)[] Icons =
    [
        ("folder", "\uE8B7"),
        ("tag", "\uE8EC"),
        ("star", "\uE734"),
        ("key", "\uE192"),
        ("lock", "\uE72E"),
        ("shield", "\uEA18"),
        ("bank", "\uE825"),
        ("card", "\uE8C7"),
        ("mail", "\uE715"),
        ("people", "\uE716"),
        ("person", "\uE77B"),
        ("home", "\uE80F"),
        ("work", "\uE821"),
        ("shopping", "\uE7BF"),
        ("globe", "\uE774"),
        ("code", "\uE943"),
        ("cloud", "\uE753"),
        ("wifi", "\uE701"),
        ("phone", "\uE717"),
        ("game", "\uE7FC"),
        ("heart", "\uEB51"),
        ("education", "\uE7BE"),
        ("travel", "\uE709"),
        ("document", "\uE8A5"),
        ("settings", "\uE713")
    ];

    public static string GlyphFor(string? icon, string fallback)
    {
        if (string.IsNullOrWhiteSpace(icon)) return fallback;
        foreach (var (name, glyph) in Icons)
        {
            if (string.Equals(name, icon.Trim(), StringComparison.OrdinalIgnoreCase)) return glyph;
        }
        return fallback;
    }

    /// <summary>
    /// A tag with no icon of its own gets the glyph of a catalog name that its own name contains,
    /// else the plain tag glyph.
    /// </summary>
    public static string DefaultTagGlyphFor(string? tagName)
    {
        if (!string.IsNullOrWhiteSpace(tagName))
        {
            foreach (var (name, glyph) in Icons)
            {
                if (tagName.Contains(name, StringComparison.OrdinalIgnoreCase)) return glyph;
            }
        }
        return "\uE8EC";
    }

    /// <summary>
    /// Icons whose name contains the query, in catalog order; a blank query lists them all. The
    /// current icon is marked selected.
    /// </summary>
    public static NativeIconOption[] Search(string? query, string? currentIcon)
    {
        var text = query?.Trim() ?? "";
        return Icons
            .Where(icon => text.Length == 0 || icon.Name.Contains(text, StringComparison.OrdinalIgnoreCase))
            .Select(icon => new NativeIconOption(icon.Name, icon.Glyph,
                string.Equals(icon.Name, currentIcon, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
    }
}
