namespace WelleZo;

/// <summary>
/// A tag with the number of items that carry it. The metadata fields are null until the tag has
/// metadata of its own.
/// </summary>
internal sealed record TagSummary(
    string Name,
    int ItemCount,
    string? Id,
    string? CreatedAt,
    bool Deprecated,
    string? Icon,
    string[] Aliases);

/// <summary>
/// What the tag editor writes back for one tag.
/// </summary>
internal sealed record TagMetadataInput(bool Deprecated, string? Icon, string[] Aliases);
