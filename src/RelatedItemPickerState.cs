/*
 * Filters and orders related-item options for a picker. Match narrows the options by a trimmed,
 * case-insensitive query and by an optional selected-only flag. Each option raises a change
 * notification when its selection flips.
 */
using System.ComponentModel;

namespace WelleZo;

internal static class RelatedItemPicker
{
    internal const int ResultLimit = 8;

    /// <summary>
    /// Selected options come first, then options sort by name ignoring case. The ordinal id breaks
    /// ties, so two options with the same name keep a fixed order. A query that is empty or only
    /// whitespace matches every option.
    /// </summary>
    internal static RelatedItemOption[] Match(
        IEnumerable<RelatedItemOption> options,
        string query,
        bool selectedOnly)
    {
        var search = query.Trim();
        return options
            .Where(option =>
                (!selectedOnly || option.IsSelected) &&
                (search.Length == 0 ||
                 option.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                 option.TypeLabel.Contains(search, StringComparison.CurrentCultureIgnoreCase)))
            .OrderByDescending(option => option.IsSelected)
            .ThenBy(option => option.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(option => option.Id, StringComparer.Ordinal)
            .ToArray();
    }
}

internal sealed class RelatedItemOption : INotifyPropertyChanged
{
    private bool isSelected;

    internal RelatedItemOption(
        string id,
        string name,
        string nativeGlyph,
        string typeLabel,
        string subtitle,
        bool isAvailable,
        bool isSelected)
    {
        Id = id;
        Name = name;
        NativeGlyph = nativeGlyph;
        TypeLabel = typeLabel;
        Subtitle = subtitle;
        IsAvailable = isAvailable;
        this.isSelected = isSelected;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id { get; }
    public string Name { get; }
    public string NativeGlyph { get; }
    public string TypeLabel { get; }
    public string Subtitle { get; }
    public bool IsAvailable { get; }

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            // Assigning the current value raises no event, so applying the same selection again
            // does not ripple through bindings.
            if (isSelected == value) return;
            isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
}
