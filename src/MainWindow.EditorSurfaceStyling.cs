/*
 * Styles the item editor according to the selected item type. It builds the preview card's
 * background brush and gives text boxes, password boxes and combo boxes a per-type surface (fill,
 * border, corner radius, font) plus a focus and header palette. The tree-walking helpers recurse
 * through the visual tree, so nested controls inside panels and list containers are reached.
 * Custom-field rows are styled through the dispatcher queue, both when the list prepares a
 * container and after the common surfaces are applied. It also places the custom-fields section
 * relative to notes and formats masked values, hostnames and initials for the preview.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using Windows.UI;
using Windows.Foundation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.Networking.Sockets;
using Windows.Networking;
using Windows.Networking.Connectivity;
using Windows.Graphics.Imaging;
using ZXing;

namespace WelleZo;

public sealed partial class MainWindow : Window
{
    private const int MaximumSyncAdapters = 16;

    /// <summary>
    /// Payment cards get a four-stop diagonal linear gradient and secure notes get a two-colour
    /// linear sweep. Every other type gets a radial glow that starts at a per-type origin and fades
    /// into the base colour.
    /// </summary>
    private static Brush EditorPreviewBackground(string type)
    {
        if (type == "payment-card")
        {
            // The first stop blends blue at alpha 61 into this navy, so the top-right corner stays
            // a fully opaque colour instead of a translucent stop.
            var card = Color.FromArgb(255, 23, 37, 84);
            return new LinearGradientBrush
            {
                StartPoint = new Point(1, 0),
                EndPoint = new Point(0, 1),
                GradientStops =
                {
                    new GradientStop { Color = CompositeEditorPreviewAccent(card, Color.FromArgb(255, 59, 130, 246), 61), Offset = 0 },
                    new GradientStop { Color = card, Offset = 0.26 },
                    new GradientStop { Color = Color.FromArgb(255, 11, 16, 32), Offset = 0.62 },
                    new GradientStop { Color = Color.FromArgb(255, 32, 19, 66), Offset = 1 }
                }
            };
        }

        // Any type not listed here, including an empty or unknown string, takes the last arm with
        // its violet accent and alpha 46.
        var (baseColor, accentColor, accentAlpha, origin) = type switch
        {
            "secure-note" => (Color.FromArgb(255, 11, 16, 27), Color.FromArgb(255, 124, 58, 237), (byte)33, new Point(1, 0)),
            "identity" => (Color.FromArgb(255, 11, 17, 29), Color.FromArgb(255, 14, 165, 233), (byte)41, new Point(0.5, 0)),
            "software-license" => (Color.FromArgb(255, 11, 17, 29), Color.FromArgb(255, 16, 185, 129), (byte)38, new Point(1, 0)),
            "api-credential" => (Color.FromArgb(255, 8, 17, 15), Color.FromArgb(255, 34, 197, 94), (byte)36, new Point(1, 0)),
            "ssh-key" => (Color.FromArgb(255, 7, 14, 21), Color.FromArgb(255, 6, 182, 212), (byte)33, new Point(1, 0)),
            "wifi" => (Color.FromArgb(255, 11, 17, 29), Color.FromArgb(255, 99, 102, 241), (byte)41, new Point(0.5, 0)),
            "generic" => (Color.FromArgb(255, 11, 16, 27), Color.FromArgb(255, 217, 70, 239), (byte)36, new Point(1, 0)),
            _ => (Color.FromArgb(255, 11, 17, 29), Color.FromArgb(255, 139, 92, 246), (byte)46, new Point(1, 0))
        };
        // The glow is pre-blended against the base, so both gradient branches below use opaque
        // colours and never show what lies behind the preview.
        var accentGlow = CompositeEditorPreviewAccent(baseColor, accentColor, accentAlpha);
        if (type == "secure-note")
        {
            // The sweep runs from the top-right corner toward the lower left and reaches plain
            // base colour by 0.45, so most of the card is flat.
            return new LinearGradientBrush
            {
                StartPoint = new Point(1, 0),
                EndPoint = new Point(0.15, 0.85),
                GradientStops =
                {
                    new GradientStop { Color = accentGlow, Offset = 0 },
                    new GradientStop { Color = baseColor, Offset = 0.45 },
                    new GradientStop { Color = baseColor, Offset = 1 }
                }
            };
        }
        // Radii above 1 let the glow spread past the element's bounds before it hits the 0.45
        // stop; from there to the edge the brush is solid base colour.
        return new RadialGradientBrush
        {
            Center = origin,
            GradientOrigin = origin,
            RadiusX = 0.95,
            RadiusY = 1.1,
            GradientStops =
            {
                new GradientStop { Color = accentGlow, Offset = 0 },
                new GradientStop { Color = baseColor, Offset = 0.45 },
                new GradientStop { Color = baseColor, Offset = 1 }
            }
        };
    }

    /// <summary>
    /// Blends the accent over the base per channel and returns an opaque colour. For example, base
    /// R 11, accent R 124 and alpha 33 give opacity 0.129, so 124·0.129 + 11·0.871 ≈ 25.6, which
    /// rounds to 26.
    /// </summary>
    private static Color CompositeEditorPreviewAccent(Color baseColor, Color accentColor, byte accentAlpha)
    {
        var opacity = accentAlpha / 255d;
        return Color.FromArgb(
            255,
            (byte)Math.Round(accentColor.R * opacity + baseColor.R * (1 - opacity)),
            (byte)Math.Round(accentColor.G * opacity + baseColor.G * (1 - opacity)),
            (byte)Math.Round(accentColor.B * opacity + baseColor.B * (1 - opacity)));
    }

    /// <summary>
    /// Only the four fixed controls get a full surface. Controls inside the credentials and
    /// type-fields panels get just the focus and header palette, so their own fill and borders stay
    /// as they are.
    /// </summary>
    private void ApplyCommonEditorControlSurfaces(string type, Color accent, Color focusAccent)
    {
        foreach (var control in new Control[] { TagsBox, FolderCombo, InlineFolderNameBox, ItemTypeCombo })
        {
            // The focus accent goes into the focus slot and the plain accent becomes the header
            // label colour; the helper's parameter order differs from this method's.
            ApplyEditorControlSurface(control, type, focusAccent, accent);
        }
        ApplyEditorControlPaletteToDescendants(LoginCredentialsSection, focusAccent, accent);
        ApplyEditorControlPaletteToDescendants(TypeFieldsPanel, focusAccent, accent);
        var (background, border, borderThickness, radius, font) = EditorSurface(type, accent);
        // Secure notes give the composer a fixed dark fill and a faint accent border at alpha 38
        // instead of the underline-only surface that EditorSurface returns for that type.
        if (type == "secure-note")
        {
            EditorNoteComposerBorder.Background = new SolidColorBrush(Color.FromArgb(255, 9, 14, 24));
            EditorNoteComposerBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(38, accent.R, accent.G, accent.B));
            EditorNoteComposerBorder.BorderThickness = new Thickness(1);
            EditorNoteComposerBorder.CornerRadius = new CornerRadius(12);
        }
        else
        {
            EditorNoteComposerBorder.Background = background;
            EditorNoteComposerBorder.BorderBrush = border;
            EditorNoteComposerBorder.BorderThickness = borderThickness;
            EditorNoteComposerBorder.CornerRadius = radius;
        }
        NotesBox.FontFamily = font;
        // The notes box is made transparent and borderless so the composer border around it
        // supplies the visible surface.
        NotesBox.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
        NotesBox.BorderThickness = new Thickness(0);
        // Custom-field rows are styled later on the UI thread, after this method returns, rather
        // than inside this call.
        DispatcherQueue.TryEnqueue(ApplyVisibleCustomFieldEditorSurfaces);
    }

    private void CustomFieldsEditorList_ContainerContentChanging(
        ListViewBase sender,
        ContainerContentChangingEventArgs args)
    {
        // Containers going into the recycle queue are skipped; they are styled again when they are
        // reused for an item.
        if (args.InRecycleQueue || args.ItemContainer is not ListViewItem container)
        {
            return;
        }
        // Deferred so the walk of the container's children runs after this event has been handled.
        DispatcherQueue.TryEnqueue(() => ApplyCustomFieldEditorSurface(container));
    }

    private void ApplyVisibleCustomFieldEditorSurfaces()
    {
        // ContainerFromIndex yields no ListViewItem for rows that are not realized, so only
        // realized rows are styled here; the others are handled by the ContainerContentChanging
        // handler.
        for (var index = 0; index < CustomFieldsEditorList.Items.Count; index++)
        {
            if (CustomFieldsEditorList.ContainerFromIndex(index) is ListViewItem container)
            {
                ApplyCustomFieldEditorSurface(container);
            }
        }
    }

    private void ApplyCustomFieldEditorSurface(DependencyObject root)
    {
        // With no selection this falls back to "login". Every type except "generic" styles custom
        // fields with the identity underline surface, while the accents still follow the real
        // type.
        var type = ItemTypeCombo.SelectedValue as string ?? "login";
        var surfaceType = type == "generic" ? "generic" : "identity";
        var focusAccent = EditorFocusAccentFor(type);
        var labelAccent = EditorAccentFor(type);
        ApplyEditorSurfaceToDescendants(root, surfaceType, focusAccent, labelAccent);
    }

    /// <summary>
    /// Depth-first walk that styles each matching control and still descends into it, so controls
    /// nested inside another control's template are reached too.
    /// </summary>
    private static void ApplyEditorSurfaceToDescendants(DependencyObject root, string surfaceType, Color focusAccent, Color labelAccent)
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is TextBox or Microsoft.UI.Xaml.Controls.PasswordBox or ComboBox)
            {
                ApplyEditorControlSurface((Control)child, surfaceType, focusAccent, labelAccent);
            }
            ApplyEditorSurfaceToDescendants(child, surfaceType, focusAccent, labelAccent);
        }
    }

    private static void ApplyEditorControlSurface(Control control, string type, Color focusAccent, Color labelAccent)
    {
        var (background, border, borderThickness, radius, font) = EditorSurface(type, focusAccent);
        control.Background = background;
        control.BorderBrush = border;
        control.BorderThickness = borderThickness;
        control.CornerRadius = radius;
        control.FontFamily = font;
        // The palette is applied after the surface on purpose: ApplyEditorFocusPalette reads the
        // Background and BorderBrush just set here as the idle brushes.
        control.FontSize = 13;
        ApplyEditorControlPalette(control, focusAccent, labelAccent);
    }

    /// <summary>
    /// Same walk as ApplyEditorSurfaceToDescendants, but it sets only palette resources and leaves
    /// each control's fill and border alone.
    /// </summary>
    private static void ApplyEditorControlPaletteToDescendants(DependencyObject root, Color focusAccent, Color labelAccent)
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is TextBox or Microsoft.UI.Xaml.Controls.PasswordBox or ComboBox)
            {
                ApplyEditorControlPalette((Control)child, focusAccent, labelAccent);
            }
            ApplyEditorControlPaletteToDescendants(child, focusAccent, labelAccent);
        }
    }

    private static void ApplyEditorControlPalette(Control control, Color focusAccent, Color labelAccent)
    {
        ApplyEditorFocusPalette(control, focusAccent);
        // Header labels use the label accent at alpha 204 (about 80%) with a 6-pixel gap below
        // them. Each control class reads these from its own resource keys.
        var headerForeground = new SolidColorBrush(Color.FromArgb(204, labelAccent.R, labelAccent.G, labelAccent.B));
        var headerGap = new Thickness(0, 0, 0, 6);
        if (control is TextBox)
        {
            control.Resources["TextControlHeaderForeground"] = headerForeground;
            control.Resources["TextBoxTopHeaderMargin"] = headerGap;
        }
        else if (control is PasswordBox)
        {
            control.Resources["TextControlHeaderForeground"] = headerForeground;
            control.Resources["PasswordBoxTopHeaderMargin"] = headerGap;
        }
        else if (control is ComboBox)
        {
            control.Resources["ComboBoxHeaderForeground"] = headerForeground;
            control.Resources["ComboBoxTopHeaderMargin"] = headerGap;
        }
    }

    /// <summary>
    /// Captures the current fill and border as idle brushes and reuses them for pointer-over and
    /// focused states, so hovering never changes the surface. Only the focused (and, for combo
    /// boxes, pressed) border switches to the accent at alpha 102.
    /// </summary>
    private static void ApplyEditorFocusPalette(Control control, Color accent)
    {
        var idleBackground = control.Background;
        var idleBorder = control.BorderBrush;
        var accentBorder = new SolidColorBrush(Color.FromArgb(102, accent.R, accent.G, accent.B));
        // Alpha 26 (about 10%) keeps the focus visual a faint tint, and the secondary brush is
        // fully transparent.
        var accentGlow = new SolidColorBrush(Color.FromArgb(26, accent.R, accent.G, accent.B));
        var clearGlow = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

        control.FocusVisualPrimaryBrush = accentGlow;
        control.FocusVisualSecondaryBrush = clearGlow;

        if (control is TextBox or Microsoft.UI.Xaml.Controls.PasswordBox)
        {
            control.Resources["TextControlBackgroundPointerOver"] = idleBackground;
            control.Resources["TextControlBackgroundFocused"] = idleBackground;
            control.Resources["TextControlBorderBrushPointerOver"] = idleBorder;
            control.Resources["TextControlBorderBrushFocused"] = accentBorder;
            // Text and password boxes use the shared TextControl keys; returning here keeps them
            // out of the ComboBox branch.
            return;
        }

        if (control is ComboBox)
        {
            control.Resources["ComboBoxBackgroundPointerOver"] = idleBackground;
            control.Resources["ComboBoxBackgroundPressed"] = idleBackground;
            control.Resources["ComboBoxBackgroundFocused"] = idleBackground;
            control.Resources["ComboBoxBackgroundUnfocused"] = idleBackground;
            control.Resources["ComboBoxBorderBrushPointerOver"] = idleBorder;
            control.Resources["ComboBoxBorderBrushPressed"] = accentBorder;
            control.Resources["ComboBoxBackgroundBorderBrushFocused"] = accentBorder;
        }
    }

    /// <summary>
    /// Each call creates new brush instances, so controls never share a brush object. Note and
    /// identity surfaces are underline-only: transparent fill, a 1-pixel bottom border and no
    /// rounding.
    /// </summary>
    private static (Brush Background, Brush Border, Thickness BorderThickness, CornerRadius Radius, FontFamily Font) EditorSurface(string type, Color accent)
    {
        var font = new FontFamily("Segoe UI");
        var transparent = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
        var (background, border, thickness, radius, fontFamily) = type switch
        {
            "secure-note" or "identity" => (transparent, new SolidColorBrush(Color.FromArgb(23, 255, 255, 255)), new Thickness(0, 0, 0, 1), new CornerRadius(0), font),
            "payment-card" => (new SolidColorBrush(Color.FromArgb(51, 23, 37, 84)), new SolidColorBrush(Color.FromArgb(31, 147, 197, 253)), new Thickness(1), new CornerRadius(12), font),
            "api-credential" or "ssh-key" => (new SolidColorBrush(Color.FromArgb(64, 0, 0, 0)), new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)), new Thickness(1), new CornerRadius(6), new FontFamily("Cascadia Mono")),
            "wifi" => (new SolidColorBrush(Color.FromArgb(255, 13, 20, 34)), new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)), new Thickness(1), new CornerRadius(12), font),
            _ => (new SolidColorBrush(Color.FromArgb(9, 255, 255, 255)), new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)), new Thickness(1), new CornerRadius(11), font)
        };
        return (background, border, thickness, radius, fontFamily);
    }

    private void PositionEditorSections(string type)
    {
        // The section is removed before the notes index is read, so the index is correct and
        // repeated calls never add it twice. For example, [A, Notes, B] with a non-generic type
        // gives [A, Notes, Custom, B].
        var children = EditorMainColumn.Children;
        children.Remove(CustomFieldsSection);
        var anchor = children.IndexOf(EditorNotesSection);
        if (anchor < 0)
        {
            // If the notes section is missing, the custom-fields section goes at the end of the
            // column.
            children.Add(CustomFieldsSection);
            return;
        }
        children.Insert(anchor + (type == "generic" ? 0 : 1), CustomFieldsSection);
    }

    private static string PreviewMask(string value, int visible = 4)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Not added";
        }
        // Whitespace is removed before counting, so a 16-digit number typed in groups of four
        // shows "•••• " plus its last four digits. A value of four or fewer characters shows only
        // bullets, so none of it is revealed.
        var characters = new string(value.Where(character => !char.IsWhiteSpace(character)).ToArray());
        if (characters.Length <= visible)
        {
            return "••••";
        }
        return $"•••• {characters[^visible..]}";
    }

    private static string PreviewHostname(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "No website added";
        }
        var normalized = value.Contains("://", StringComparison.Ordinal) ? value : "https://" + value;
        return Uri.TryCreate(normalized, UriKind.Absolute, out var uri) && uri.Host.Length > 0 ? uri.Host : value;
    }

    private static string PreviewInitials(string value)
    {
        // Takes the first letter of up to the first two words, upper-cased, so "north wind team"
        // gives "NW". Empty or all-space input gives "ID".
        var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 0
            ? "ID"
            : string.Concat(parts.Take(2).Select(part => char.ToUpperInvariant(part[0])));
    }
}
