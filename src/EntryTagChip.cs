/*
 * Builds immutable chip records that pair a tag name with background, border and foreground
 * brushes. Neutral and ForTag choose the colors and pass them to Create, which wraps each color in
 * its own new SolidColorBrush.
 */
using Windows.UI;
using Microsoft.UI.Xaml.Media;

namespace WelleZo;

internal sealed record EntryTagChip(string Name, Brush Background, Brush BorderBrush, Brush Foreground)
{
    /// <summary>
    /// All three colors are fully opaque, and muted only dims the foreground while the background
    /// and border stay the same.
    /// </summary>
    public static EntryTagChip Neutral(string name, bool muted = false)
    {
        return Create(name,
            background: Color.FromArgb(255, 30, 41, 59),
            border: Color.FromArgb(255, 51, 65, 85),
            foreground: muted ? Color.FromArgb(255, 100, 116, 139) : Color.FromArgb(255, 148, 163, 184));
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "banking" or an unlisted name falls to the default
    /// arm. Each tag uses alpha 26 for the background and 51 for the border, which gives
    /// translucent tints, and an opaque foreground.
    /// </summary>
    public static EntryTagChip ForTag(string name)
    {
        return name switch
        {
            "Banking" => Create(name, Color.FromArgb(26, 59, 130, 246), Color.FromArgb(51, 59, 130, 246), Color.FromArgb(255, 96, 165, 250)),
            "Email" => Create(name, Color.FromArgb(26, 34, 197, 94), Color.FromArgb(51, 34, 197, 94), Color.FromArgb(255, 74, 222, 128)),
            "Personal" => Create(name, Color.FromArgb(26, 168, 85, 247), Color.FromArgb(51, 168, 85, 247), Color.FromArgb(255, 192, 132, 252)),
            "Shopping" => Create(name, Color.FromArgb(26, 249, 115, 22), Color.FromArgb(51, 249, 115, 22), Color.FromArgb(255, 251, 146, 60)),
            "Social" => Create(name, Color.FromArgb(26, 236, 72, 153), Color.FromArgb(51, 236, 72, 153), Color.FromArgb(255, 244, 114, 182)),
            "Work" => Create(name, Color.FromArgb(26, 99, 102, 241), Color.FromArgb(51, 99, 102, 241), Color.FromArgb(255, 129, 140, 248)),
            _ => Create(name, Color.FromArgb(26, 100, 116, 139), Color.FromArgb(51, 100, 116, 139), Color.FromArgb(255, 148, 163, 184)),
        };
    }

    /// <summary>
    /// Every call allocates fresh brushes, so no two chips share a brush instance.
    /// </summary>
    private static EntryTagChip Create(string name, Color background, Color border, Color foreground)
    {
        return new EntryTagChip(
            name,
            new SolidColorBrush(background),
            new SolidColorBrush(border),
            new SolidColorBrush(foreground));
    }
}
