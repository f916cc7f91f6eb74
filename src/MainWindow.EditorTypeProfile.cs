/*
 * Reconfigures the item editor whenever the selected item type string changes. UpdateEditorProfile
 * shows or hides per-type field panels, login-only sections, note styling and preview panels, and
 * fills labels from ItemTypeProfile. It then calls PositionEditorSections, UpdateEditorBreadcrumb,
 * ApplyEditorTheme and UpdateEditorPreview in that order. ApplyEditorTheme builds brushes from
 * three per-type palettes and also recolors two brushes shared through RootShell.Resources.
 * Whether selectedItem is null decides between creating and editing throughout.
 */
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using System.Runtime.CompilerServices;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.ApplicationModel.DynamicDependency;
using Windows.Foundation.Collections;
using ZXing;
using ZXing.Common;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.ViewManagement;
using WinRT.Interop;

namespace WelleZo;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Drives the editor layout from ItemTypeCombo.SelectedValue, so it has to run again after
    /// every type change or item load for the panels and labels to match the type.
    /// </summary>
    private void UpdateEditorProfile()
    {
        // Does nothing when TypeFieldsPanel is null or the combo's selected value is missing or
        // not a string, which leaves the editor as it was.
        if (TypeFieldsPanel is null || ItemTypeCombo.SelectedValue is not string type)
        {
            return;
        }
        // Only these six types get a description. Login, secure-note, generic and any other type
        // get "", so with "login" the length check below is 0 and TypeFieldsPanel collapses.
        var hasProfileFields = type == "payment-card" || type == "identity" || type == "software-license" || type == "api-credential" || type == "ssh-key" || type == "wifi";
        var profileDescription = hasProfileFields ? ItemTypeProfile.PrimaryDescriptionFor(type) : "";
        TypeFieldsTitleText.Text = ItemTypeProfile.PrimaryTitleFor(type).ToUpperInvariant();
        TypeFieldsHelpText.Text = profileDescription;
        TypeFieldsHeaderIcon.Glyph = ItemTypeProfile.NativeGlyphFor(type);
        // The panel's visibility follows the description text, not hasProfileFields, so a listed
        // type whose description is empty also hides the panel.
        TypeFieldsPanel.Visibility = profileDescription.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        PaymentCardFieldsPanel.Visibility = type == "payment-card" ? Visibility.Visible : Visibility.Collapsed;
        IdentityFieldsPanel.Visibility = type == "identity" ? Visibility.Visible : Visibility.Collapsed;
        SoftwareLicenseFieldsPanel.Visibility = type == "software-license" ? Visibility.Visible : Visibility.Collapsed;
        ApiCredentialFieldsPanel.Visibility = type == "api-credential" ? Visibility.Visible : Visibility.Collapsed;
        SshKeyFieldsPanel.Visibility = type == "ssh-key" ? Visibility.Visible : Visibility.Collapsed;
        WifiFieldsPanel.Visibility = type == "wifi" ? Visibility.Visible : Visibility.Collapsed;
        // Only "login" keeps the credential, URL rule and TOTP sections. Each other type hides all
        // of them.
        var supportsLoginCredentials = type == "login";
        var loginFieldsVisibility = supportsLoginCredentials ? Visibility.Visible : Visibility.Collapsed;
        LoginCredentialsSection.Visibility = loginFieldsVisibility;
        UsernameBox.Visibility = loginFieldsVisibility;
        // For non-login types both password boxes are hidden outright. For login,
        // SetItemPasswordRevealed(false) decides which box shows, without moving focus.
        if (!supportsLoginCredentials)
        {
            ItemPasswordBox.Visibility = Visibility.Collapsed;
            ItemPasswordRevealBox.Visibility = Visibility.Collapsed;
        }
        else
        {
            SetItemPasswordRevealed(false, focus: false);
        }
        // Collapsed for every type, login included.
        LoginSecretActionsPanel.Visibility = Visibility.Collapsed;
        UrlRulesSection.Visibility = loginFieldsVisibility;
        TotpEditorSection.Visibility = loginFieldsVisibility;
        TotpCodeText.Visibility = loginFieldsVisibility;
        // A secure note switches the notes area into a main editor: 480 high instead of 110, a
        // formatting toolbar and stats footer, and a transparent, borderless section instead of a
        // framed card with 20 padding.
        var isSecureNoteType = type == "secure-note";
        EditorNoteFormattingToolbar.Visibility = isSecureNoteType ? Visibility.Visible : Visibility.Collapsed;
        EditorNotesFieldLabelText.Visibility = isSecureNoteType ? Visibility.Collapsed : Visibility.Visible;
        EditorNoteStatsFooter.Visibility = isSecureNoteType ? Visibility.Visible : Visibility.Collapsed;
        NotesBox.Height = isSecureNoteType ? 480 : 110;
        NotesBox.FontSize = isSecureNoteType ? 15 : 14;
        NotesBox.Padding = isSecureNoteType ? new Thickness(20) : new Thickness(13, 10, 13, 10);
        EditorNotesSection.Padding = isSecureNoteType ? new Thickness(0) : new Thickness(20);
        EditorNotesSection.BorderThickness = isSecureNoteType ? new Thickness(0) : new Thickness(1);
        EditorNotesSection.Background = isSecureNoteType ? new SolidColorBrush(ColorHelper.FromArgb(0, 0, 0, 0)) : new SolidColorBrush(ColorHelper.FromArgb(0xCC, 11, 17, 29));
        // The border brush is the same for both branches. Only the thickness set above makes it
        // visible or invisible.
        EditorNotesSection.BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(0x12, 255, 255, 255));
        EditorNotesSectionTitleText.Text = isSecureNoteType ? "Private content" : ItemTypeProfile.NotesLabelFor(type);
        EditorNotesSectionDescriptionText.Text = isSecureNoteType ? "This text remains encrypted with the rest of the vault." : "Optional context that belongs with this record.";
        EditorNotesSectionTitleText.Foreground = isSecureNoteType ? new SolidColorBrush(ColorHelper.FromArgb(0xFF, 216, 180, 254)) : (Brush)RootShell.Resources["TextPrimary"];
        NotesBox.PlaceholderText = ItemTypeProfile.NotesPlaceholderFor(type);
        // Runs after the visibilities above are set, so section positioning sees the final shown
        // and hidden state for this type.
        PositionEditorSections(type);
        // For login these panels are left alone here. Their visibility is decided elsewhere, so
        // only non-login types force them hidden.
        if (!supportsLoginCredentials)
        {
            PasswordStrengthPanel.Visibility = Visibility.Collapsed;
            PasswordReuseWarning.Visibility = Visibility.Collapsed;
        }
        // Headers are cleared because separate label text blocks carry these captions. The name
        // label gets " *" appended.
        NameBox.Header = null;
        EditorNameLabelText.Text = ItemTypeProfile.NameLabelFor(type).ToUpperInvariant() + " *";
        NameBox.PlaceholderText = ItemTypeProfile.NamePlaceholderFor(type);
        NameBox.FontSize = type == "secure-note" ? 28 : 20;
        NotesBox.Header = null;
        // The generic type relabels custom fields as record properties and shows the description
        // line. Other types hide that line and reuse its wording as the empty-state text.
        CustomFieldsTitleText.Text = type == "generic" ? "Record properties" : "Custom fields";
        CustomFieldsDescriptionText.Text = type == "generic" ? "Each property becomes a column in the collection database." : "Add visible, concealed, or explicitly autofill-enabled values.";
        CustomFieldsDescriptionText.Visibility = type == "generic" ? Visibility.Visible : Visibility.Collapsed;
        CustomFieldsEmptyText.Text = type == "generic" ? "Add the first property to shape this record." : "Add visible, concealed, or explicitly autofill-enabled values.";
        EditorIconText.Glyph = ItemTypeProfile.NativeGlyphFor(type);
        EditorPreviewIconText.Glyph = ItemTypeProfile.NativeGlyphFor(type);
        EditorPreviewTypeText.Text = ItemTypeProfile.ProfileLabelFor(type);
        UpdateEditorBreadcrumb(type);
        // Reads EditorPreviewTypeText.Text, which was set just above, so that assignment must stay
        // first. For example, editing an identity gives "EDITING · " followed by its uppercased
        // profile label.
        EditorModeText.Text = (selectedItem is null ? "CREATING" : "EDITING") + " · " + EditorPreviewTypeText.Text.ToUpperInvariant();
        EditorProfileDescriptionText.Text = ItemTypeProfile.DescriptionFor(type);
        // While creating, the type combo is replaced by the choose-another-type button, and
        // attachments and delete stay hidden until the item exists.
        var isCreating = selectedItem is null;
        ItemTypeCombo.Visibility = isCreating ? Visibility.Collapsed : Visibility.Visible;
        ChooseAnotherItemTypeButton.Visibility = isCreating ? Visibility.Visible : Visibility.Collapsed;
        EditorAttachmentsSection.Visibility = isCreating ? Visibility.Collapsed : Visibility.Visible;
        DeleteItemButton.Visibility = isCreating ? Visibility.Collapsed : Visibility.Visible;
        EditorFooterStatusText.Text = isCreating ? "Ready to create " + ItemTypeProfile.ProfileLabelFor(type).ToLowerInvariant() : "No changes yet";
        // Exactly one preview panel matches each of the nine named types. Any other type string
        // leaves every preview panel collapsed.
        EditorStandardPreviewPanel.Visibility = type == "login" ? Visibility.Visible : Visibility.Collapsed;
        EditorSecureNotePreviewPanel.Visibility = isSecureNoteType ? Visibility.Visible : Visibility.Collapsed;
        EditorPaymentCardPreviewPanel.Visibility = type == "payment-card" ? Visibility.Visible : Visibility.Collapsed;
        EditorIdentityPreviewPanel.Visibility = type == "identity" ? Visibility.Visible : Visibility.Collapsed;
        EditorSoftwareLicensePreviewPanel.Visibility = type == "software-license" ? Visibility.Visible : Visibility.Collapsed;
        EditorApiPreviewPanel.Visibility = type == "api-credential" ? Visibility.Visible : Visibility.Collapsed;
        EditorSshPreviewPanel.Visibility = type == "ssh-key" ? Visibility.Visible : Visibility.Collapsed;
        EditorWifiPreviewPanel.Visibility = type == "wifi" ? Visibility.Visible : Visibility.Collapsed;
        EditorGenericPreviewPanel.Visibility = type == "generic" ? Visibility.Visible : Visibility.Collapsed;
        EditorPreviewProtectionText.Text = ItemTypeProfile.PreviewProtectionLabelFor(type);
        // The theme is applied before the preview refresh, so the preview is redrawn with the new
        // type's brushes.
        ApplyEditorTheme(type);
        UpdateEditorPreview();
        // The button text uses the lowercased profile label when creating, for example "Create "
        // plus that label, and "Save changes" when editing.
        SaveItemButton.Content = selectedItem is null ? "Create " + ItemTypeProfile.ProfileLabelFor(type).ToLowerInvariant() : "Save changes";
    }

    /// <summary>
    /// Uses the same rule as the rest of the editor: a null selectedItem means creating, which
    /// gives "New " plus the singular label. Otherwise the title is "Edit " plus the item's current
    /// Name.
    /// </summary>
    private void UpdateEditorBreadcrumb(string type)
    {
        EditorCollectionBreadcrumbText.Text = ItemTypeProfile.LabelFor(type);
        EditorTitleText.Text = selectedItem is null ? "New " + ItemTypeProfile.SingularLabelFor(type) : "Edit " + selectedItem.Name;
    }

    /// <summary>
    /// Colors the editor from three per-type palettes plus a separate save-button table. Login and
    /// any unrecognized type take the default arm of each.
    /// </summary>
    private void ApplyEditorTheme(string type)
    {
        var accent = EditorAccentFor(type);
        // This table matches EditorSwitchAccentFor except for api-credential, ssh-key and generic,
        // which use different values. A palette change may need both places edited.
        var saveButtonColor = type switch
        {
            "secure-note" => Color.FromArgb(255, 168, 85, 247),
            "payment-card" => Color.FromArgb(255, 59, 130, 246),
            "identity" => Color.FromArgb(255, 14, 165, 233),
            "software-license" => Color.FromArgb(255, 16, 185, 129),
            "api-credential" => Color.FromArgb(255, 22, 163, 74),
            "ssh-key" => Color.FromArgb(255, 8, 145, 178),
            "wifi" => Color.FromArgb(255, 99, 102, 241),
            "generic" => Color.FromArgb(255, 192, 38, 211),
            _ => Color.FromArgb(255, 139, 92, 246)
        };
        // These keep the accent's RGB but use alpha 22 and 38 of 255, roughly 9% and 15% opacity,
        // for faint fills and borders.
        var accentWash = Color.FromArgb(22, accent.R, accent.G, accent.B);
        var accentBorder = Color.FromArgb(38, accent.R, accent.G, accent.B);
        var accentBrush = new SolidColorBrush(accent);
        var accentWashBrush = new SolidColorBrush(accentWash);
        var focusAccent = EditorFocusAccentFor(type);
        // The shared resource brush is changed in place rather than replaced, so every element
        // already using it picks up the new color. If the resource is not a SolidColorBrush, this
        // step is skipped.
        if (RootShell.Resources["RelatedItemSelectedBackgroundBrush"] is SolidColorBrush relatedBackground)
        {
            relatedBackground.Color = ColorHelper.FromArgb(20, focusAccent.R, focusAccent.G, focusAccent.B);
        }
        if (RootShell.Resources["RelatedItemSelectedBorderBrush"] is SolidColorBrush relatedBorder)
        {
            // Alpha 89 of 255, about 35%, makes the border stronger than the 20-alpha background
            // above.
            relatedBorder.Color = ColorHelper.FromArgb(89, focusAccent.R, focusAccent.G, focusAccent.B);
        }
        FavoriteBox.Background = new SolidColorBrush(EditorSwitchAccentFor(type));
        // The hidden-network switch always uses the wifi switch color, whatever type is being
        // edited.
        WifiHiddenBox.Background = new SolidColorBrush(EditorSwitchAccentFor("wifi"));
        // Alpha 0xCC (204 of 255, 80%) dims the accent for secondary labels, while icons use the
        // full accent.
        var accentSecondary = new SolidColorBrush(Color.FromArgb(0xCC, accent.R, accent.G, accent.B));
        EditorModeText.Foreground = accentBrush;
        EditorIconText.Foreground = accentBrush;
        OpenGeneratorButton.Foreground = accentBrush;
        ExpiresFieldLabelText.Foreground = accentSecondary;
        ExpiresScheduleIcon.Foreground = accentBrush;
        ReminderFieldLabelText.Foreground = accentSecondary;
        ReminderScheduleIcon.Foreground = accentBrush;
        // These preview icon colors are fixed values that do not follow the type accent.
        EditorPreviewIconText.Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 196, 181, 253));
        EditorPreviewTypeText.Foreground = accentBrush;
        EditorIdentityIconBorder.Background = accentWashBrush;
        EditorIdentityIconBorder.BorderBrush = new SolidColorBrush(accentBorder);
        EditorPreviewIconBorder.Background = new SolidColorBrush(Color.FromArgb(0x1A, 0xa7, 0x8b, 0xfa));
        EditorPreviewIconBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(0x26, 0xa7, 0x8b, 0xfa));
        EditorPreviewFrame.BorderBrush = new SolidColorBrush(accentBorder);
        TypeFieldsHeaderIcon.Foreground = accentBrush;
        TypeFieldsHeaderIconBorder.Background = accentWashBrush;
        TypeFieldsHeaderIconBorder.BorderBrush = new SolidColorBrush(accentBorder);
        TypeFieldsPanel.Background = new SolidColorBrush(Color.FromArgb(0xBF, 11, 17, 29));
        // Alpha 0x18 (24) gives the panel border only a faint trace of the accent.
        TypeFieldsPanel.BorderBrush = new SolidColorBrush(Color.FromArgb(0x18, accent.R, accent.G, accent.B));
        CustomFieldsSection.Background = new SolidColorBrush(Color.FromArgb(0xBF, 11, 17, 29));
        CustomFieldsSection.BorderBrush = new SolidColorBrush(Color.FromArgb(0x12, 255, 255, 255));
        EditorAccentWash.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
        EditorPreviewFrame.Background = EditorPreviewBackground(type);
        SaveItemButton.Background = new SolidColorBrush(saveButtonColor);
        InspectorSection.Background = new SolidColorBrush(Color.FromArgb(0xFF, 8, 13, 22));
        // Passes both the text accent and the focus accent, so the common control surfaces follow
        // the same type.
        ApplyCommonEditorControlSurfaces(type, accent, focusAccent);
    }

    /// <summary>
    /// This accent feeds text, icons, washes and borders. Each of its nine arms is fully opaque,
    /// and the default matches EditorFocusAccentFor's default.
    /// </summary>
    private static Color EditorAccentFor(string type) => type switch
    {
        "secure-note" => Color.FromArgb(0xFF, 0xc0, 0x84, 0xfc),
        "payment-card" => Color.FromArgb(0xFF, 0x93, 0xc5, 0xfd),
        "identity" => Color.FromArgb(0xFF, 0x7d, 0xd3, 0xfc),
        "software-license" => Color.FromArgb(0xFF, 0x6e, 0xe7, 0xb7),
        "api-credential" => Color.FromArgb(0xFF, 0x86, 0xef, 0xac),
        "ssh-key" => Color.FromArgb(0xFF, 0x67, 0xe8, 0xf9),
        "wifi" => Color.FromArgb(0xFF, 0xa5, 0xb4, 0xfc),
        "generic" => Color.FromArgb(0xFF, 0xf0, 0xab, 0xfc),
        _ => Color.FromArgb(0xFF, 0xa7, 0x8b, 0xfa)
    };

    /// <summary>
    /// Used only to tint the shared related-item selection brushes. Secure-note and the default
    /// share their values with EditorAccentFor, and the other types use a different shade.
    /// </summary>
    private static Color EditorFocusAccentFor(string type) => type switch
    {
        "secure-note" => Color.FromArgb(0xFF, 0xc0, 0x84, 0xfc),
        "payment-card" => Color.FromArgb(0xFF, 0x60, 0xa5, 0xfa),
        "identity" => Color.FromArgb(0xFF, 0x38, 0xbd, 0xf8),
        "software-license" => Color.FromArgb(0xFF, 0x34, 0xd3, 0x99),
        "api-credential" => Color.FromArgb(0xFF, 0x4a, 0xde, 0x80),
        "ssh-key" => Color.FromArgb(0xFF, 0x22, 0xd3, 0xee),
        "wifi" => Color.FromArgb(0xFF, 0x81, 0x8c, 0xf8),
        "generic" => Color.FromArgb(0xFF, 0xe8, 0x79, 0xf9),
        _ => Color.FromArgb(0xFF, 0xa7, 0x8b, 0xfa)
    };

    /// <summary>
    /// Used as the background of the favorite switch and, with "wifi" fixed, the hidden-network
    /// switch. Its values also back most of the save-button colors in ApplyEditorTheme.
    /// </summary>
    private static Color EditorSwitchAccentFor(string type) => type switch
    {
        "secure-note" => Color.FromArgb(0xFF, 0xa8, 0x55, 0xf7),
        "payment-card" => Color.FromArgb(0xFF, 0x3b, 0x82, 0xf6),
        "identity" => Color.FromArgb(0xFF, 0x0e, 0xa5, 0xe9),
        "software-license" => Color.FromArgb(0xFF, 0x10, 0xb9, 0x81),
        "api-credential" => Color.FromArgb(0xFF, 0x22, 0xc5, 0x5e),
        "ssh-key" => Color.FromArgb(0xFF, 0x06, 0xb6, 0xd4),
        "wifi" => Color.FromArgb(0xFF, 0x63, 0x66, 0xf1),
        "generic" => Color.FromArgb(0xFF, 0xd9, 0x46, 0xef),
        _ => Color.FromArgb(0xFF, 0x8b, 0x5c, 0xf6)
    };
}
