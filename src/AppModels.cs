/*
 * Presentation models for a vault browser: a static table that turns an item-type key into the
 * labels, descriptions, placeholders and glyphs shown for it, a row record that projects one
 * item's named custom fields into three fixed grid columns, and a folder record carrying
 * tree-layout data. Each ItemTypeProfile method is a switch over string keys, so adding a type
 * means adding an arm to every method that needs its own wording. CustomCollectionRow has no state
 * of its own beyond its column names and recomputes every property from its ItemSummary on each
 * read. FolderSummary derives indents, chevron and visibility values from Depth, HasChildren,
 * IsExpanded and Id.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Streams;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;
using ZXing.QrCode.Internal;
using Windows.UI;

namespace WelleZo;

/// <summary>
/// Maps an item-type key to user-facing text and glyphs. Every method is stateless, and an unknown
/// or null key falls through to the discard arm instead of throwing.
/// </summary>
internal static class ItemTypeProfile
{
    /// <summary>
    /// Nine keys, and the switches below test these exact strings. Login is the one key that some
    /// methods, such as NotesLabelFor and PreviewTitleFor, leave to their default arm.
    /// </summary>
    internal static readonly string[] Types =
    [
        "login",
        "secure-note",
        "payment-card",
        "identity",
        "software-license",
        "api-credential",
        "ssh-key",
        "wifi",
        "generic"
    ];

    /// <summary>
    /// Unlike the other methods, an unrecognised key here yields the login collection name "Logins"
    /// rather than neutral wording, so a bad key is shown as the Logins collection.
    /// </summary>
    internal static string LabelFor(string type)
    {
        // String constant patterns compare exactly and case-sensitively, so "Login" or "wifi "
        // gets the default arm, and so does null.
        return type switch
        {
            "login" => "Logins",
            "secure-note" => "Notes",
            "payment-card" => "Payment cards",
            "identity" => "Identities",
            "software-license" => "Software licenses",
            "api-credential" => "API credentials",
            "ssh-key" => "SSH keys",
            "wifi" => "Wi-Fi networks",
            "generic" => "Custom records",
            _ => "Logins"
        };
    }

    /// <summary>
    /// Lower-case singular nouns for use inside sentences. The fallback is "entry".
    /// </summary>
    internal static string SingularLabelFor(string type)
    {
        return type switch
        {
            "login" => "login",
            "secure-note" => "note",
            "payment-card" => "card",
            "identity" => "identity",
            "software-license" => "license",
            "api-credential" => "API credential",
            "ssh-key" => "SSH key",
            "wifi" => "Wi-Fi network",
            "generic" => "custom record",
            _ => "entry"
        };
    }

    internal static string ProfileLabelFor(string type)
    {
        return type switch
        {
            "login" => "Login",
            "secure-note" => "Secure note",
            "payment-card" => "Payment card",
            "identity" => "Identity / address",
            "software-license" => "Software license",
            "api-credential" => "API credential",
            "ssh-key" => "SSH key",
            "wifi" => "Wi-Fi credential",
            "generic" => "Custom record",
            _ => "Entry"
        };
    }

    internal static string CollectionDescriptionFor(string type)
    {
        return type switch
        {
            "login" => "Accounts, websites, sign-in health, and one-time-code coverage.",
            "secure-note" => "A private note library with readable previews and fast editing.",
            "payment-card" => "A masked wallet view for card brands, holders, expiry dates, and last four digits.",
            "identity" => "People, contact details, addresses, and private identification records.",
            "software-license" => "Products, versions, owners, activation records, and purchase references.",
            "api-credential" => "Service access organized by environment, endpoint, and safely masked key material.",
            "ssh-key" => "Hosts, usernames, ports, fingerprints, and protected key material.",
            "wifi" => "Saved networks with their SSID, security mode, and hidden-network state.",
            "generic" => "Flexible encrypted records summarized by the fields you define.",
            _ => "Encrypted records stored in this vault."
        };
    }

    internal static string NewItemLabelFor(string type)
    {
        return type switch
        {
            "login" => "New login",
            "secure-note" => "New note",
            "payment-card" => "New card",
            "identity" => "New identity",
            "software-license" => "New license",
            "api-credential" => "New API credential",
            "ssh-key" => "New SSH key",
            "wifi" => "New Wi-Fi network",
            "generic" => "New custom record",
            _ => "New entry"
        };
    }

    /// <summary>
    /// Returns a one-character glyph string. An unknown key gets the same string as "generic".
    /// </summary>
    internal static string NativeGlyphFor(string type)
    {
        return type switch
        {
            "login" => "\uE192",
            "secure-note" => "\uE8A5",
            "payment-card" => "\uE8C7",
            "identity" => "\uE77B",
            "software-license" => "\uEB95",
            "api-credential" => "\uE943",
            "ssh-key" => "\uE192",
            "wifi" => "\uE701",
            "generic" => "\uECA5",
            _ => "\uECA5"
        };
    }

    /// <summary>
    /// Caption for the name input on the edit form. NamePlaceholderFor supplies the matching hint
    /// text.
    /// </summary>
    internal static string NameLabelFor(string type)
    {
        return type switch
        {
            "login" => "Account name",
            "secure-note" => "Note title",
            "payment-card" => "Card name",
            "identity" => "Identity name",
            "software-license" => "License name",
            "api-credential" => "Credential name",
            "ssh-key" => "Key name",
            "wifi" => "Network label",
            "generic" => "Record name",
            _ => "Name"
        };
    }

    internal static string DescriptionFor(string type)
    {
        return type switch
        {
            "login" => "A website or app account with passwords, passkeys, URLs, and one-time codes.",
            "secure-note" => "Private long-form text such as recovery instructions, references, or records.",
            "payment-card" => "Card number, cardholder, expiration, security code, and PIN.",
            "identity" => "Names, contact information, addresses, and personal document numbers.",
            "software-license" => "Product, version, license key, purchase details, and download location.",
            "api-credential" => "API keys, client identifiers, secrets, tokens, endpoints, and environments.",
            "ssh-key" => "Host connection details, private and public keys, passphrase, and fingerprint.",
            "wifi" => "Network name, security mode, password, and hidden-network status.",
            "generic" => "A flexible encrypted record built from your own visible or concealed fields.",
            _ => "Protected information stored in this local vault."
        };
    }

    internal static string PrimaryTitleFor(string type)
    {
        return type switch
        {
            "login" => "Sign-in details",
            "secure-note" => "Private content",
            "payment-card" => "Card details",
            "identity" => "Identity details",
            "software-license" => "License details",
            "api-credential" => "API access",
            "ssh-key" => "SSH connection and key material",
            "wifi" => "Wireless network",
            "generic" => "Custom fields",
            _ => "Protected details"
        };
    }

    internal static string PrimaryDescriptionFor(string type)
    {
        return type switch
        {
            "login" => "Store the account identifier and the secrets used to sign in.",
            "secure-note" => "This text remains encrypted with the rest of the vault.",
            "payment-card" => "Keep payment and verification details together in one protected record.",
            "identity" => "Organize contact, address, and identification information.",
            "software-license" => "Record ownership, activation, and purchase information.",
            "api-credential" => "Separate the public identifier, secret material, endpoint, and environment.",
            "ssh-key" => "Keep connection details beside the exact key pair and fingerprint.",
            "wifi" => "Store the SSID and its matching security configuration together.",
            "generic" => "Build a purpose-specific record without forcing it into another category.",
            _ => "Keep this protected information together."
        };
    }

    internal static string NamePlaceholderFor(string type)
    {
        return type switch
        {
            "login" => "e.g., GitHub work account",
            "secure-note" => "e.g., Home recovery plan",
            "payment-card" => "e.g., Personal Visa",
            "identity" => "e.g., Personal identity",
            "software-license" => "e.g., JetBrains All Products",
            "api-credential" => "e.g., Stripe production API",
            "ssh-key" => "e.g., Production deployment key",
            "wifi" => "e.g., Home Wi-Fi",
            "generic" => "e.g., Building access details",
            _ => "Name"
        };
    }

    /// <summary>
    /// There is no "login" arm, so a login and any unknown key both get "Account notes".
    /// </summary>
    internal static string NotesLabelFor(string type)
    {
        return type switch
        {
            "secure-note" => "Secure note",
            "payment-card" => "Card notes",
            "identity" => "Identity notes",
            "software-license" => "License notes",
            "api-credential" => "Credential notes",
            "ssh-key" => "Key notes",
            "wifi" => "Network notes",
            "generic" => "Record notes",
            _ => "Account notes"
        };
    }

    /// <summary>
    /// Login has no arm here either. The default text is worded for accounts and serves logins and
    /// unknown keys alike.
    /// </summary>
    internal static string NotesPlaceholderFor(string type)
    {
        return type switch
        {
            "secure-note" => "Write the private information you want to keep encrypted…",
            "payment-card" => "Issuer contact details, rewards information, or usage notes…",
            "identity" => "Document issue details or other private context…",
            "software-license" => "Renewal terms, support details, or installation notes…",
            "api-credential" => "Scopes, rotation procedure, owner, or integration context…",
            "ssh-key" => "Purpose, allowed hosts, rotation schedule, or access restrictions…",
            "wifi" => "Router location, guest-network details, or support notes…",
            "generic" => "Add any supporting private information…",
            _ => "Recovery details, account context, or anything else you need…"
        };
    }

    /// <summary>
    /// A short badge for the preview card. Login and unknown keys both show "Credential" through
    /// the default arm.
    /// </summary>
    internal static string PreviewProtectionLabelFor(string type)
    {
        return type switch
        {
            "secure-note" => "Encrypted page",
            "payment-card" => "Masked wallet",
            "identity" => "Private profile",
            "software-license" => "Asset record",
            "api-credential" => "Secret",
            "ssh-key" => "Host key",
            "wifi" => "Known network",
            "generic" => "Flexible record",
            _ => "Credential"
        };
    }

    /// <summary>
    /// Title shown before a name is entered. The default "New login" covers both the login key and
    /// any unrecognised key.
    /// </summary>
    internal static string PreviewTitleFor(string type)
    {
        return type switch
        {
            "secure-note" => "Untitled note",
            "payment-card" => "New payment card",
            "identity" => "New identity",
            "software-license" => "New software license",
            "api-credential" => "New API credential",
            "ssh-key" => "New SSH key",
            "wifi" => "New Wi-Fi network",
            "generic" => "New custom record",
            _ => "New login"
        };
    }
}

/// <summary>
/// Columns holds the custom-field labels chosen as headers, and only the first three are surfaced.
/// Record equality compares the Columns array by reference, so two rows built with equal but
/// separate arrays are not equal.
/// </summary>
internal sealed record CustomCollectionRow(ItemSummary Item, string[] Columns)
{
    public string Id => Item.Id;
    public string Name => Item.Name;
    public string FavoriteIcon => Item.FavoriteIcon;
    public string CustomFieldCountDisplay => Item.CustomFieldCountDisplay;
    /// <summary>
    /// The setter writes straight to the wrapped ItemSummary, so selecting a row also changes the
    /// item's own selection state seen elsewhere.
    /// </summary>
    public bool IsSelected
    {
        get => Item.IsSelected;
        set => Item.IsSelected = value;
    }
    /// <summary>
    /// Three fixed column slots for binding. Labels past index 2 in Columns have no property and
    /// are never displayed.
    /// </summary>
    public GridLength Column1Width => ColumnWidth(0);
    public GridLength Column2Width => ColumnWidth(1);
    public GridLength Column3Width => ColumnWidth(2);
    public string Column1Display => DisplayFor(0);
    public string Column2Display => DisplayFor(1);
    public string Column3Display => DisplayFor(2);
    public string Column1Label => LabelFor(0);
    public string Column2Label => LabelFor(1);
    public string Column3Label => LabelFor(2);
    public Visibility Column1Visibility => ColumnVisibilityFor(0);
    public Visibility Column2Visibility => ColumnVisibilityFor(1);
    public Visibility Column3Visibility => ColumnVisibilityFor(2);
    public Visibility Column1ConcealedVisibility => ConcealedVisibilityFor(0);
    public Visibility Column2ConcealedVisibility => ConcealedVisibilityFor(1);
    public Visibility Column3ConcealedVisibility => ConcealedVisibilityFor(2);

    /// <summary>
    /// A slot that has a column label shares space equally (one star), and a missing slot gets zero
    /// width. With two labels, columns 1 and 2 are 1* each and column 3 is 0.
    /// </summary>
    private GridLength ColumnWidth(int index)
    {
        return index < Columns.Length
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(0);
    }

    /// <summary>
    /// Does a linear scan of the item's custom fields on every call and takes the first field whose
    /// label matches exactly (ordinal, case-sensitive). With duplicate labels, the later fields are
    /// never shown. FirstOrDefault gives null when no field matches, and an index past Columns also
    /// gives null.
    /// </summary>
    private CollectionFieldPreview? FieldFor(int index)
    {
        return index < Columns.Length
            ? Item.Preview.CustomFields.FirstOrDefault(field =>
                field.Label.Equals(Columns[index], StringComparison.Ordinal))
            : null;
    }

    /// <summary>
    /// Past the end of Columns this yields an empty header, which goes with the zero width and
    /// Collapsed visibility.
    /// </summary>
    private string LabelFor(int index)
    {
        return index < Columns.Length ? Columns[index] : string.Empty;
    }

    private Visibility ColumnVisibilityFor(int index)
    {
        return index < Columns.Length ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Concealed fields never show their value. For example, with Columns ["PIN","Site"], a
    /// concealed PIN "1234" shows "Concealed", a Site with an empty value shows "—", and a label
    /// that no field has also shows "—".
    /// </summary>
    private string DisplayFor(int index)
    {
        var field = FieldFor(index);
        if (field is null || string.IsNullOrWhiteSpace(field.DisplayValue))
        {
            // A concealed field with a blank value still reads "Concealed", so the column does not
            // reveal that the secret is empty.
            return field?.Concealed == true ? "Concealed" : "—";
        }

        return field.Concealed ? "Concealed" : field.DisplayValue;
    }

    /// <summary>
    /// Visible only when a matching field exists and is concealed. A missing field or a column slot
    /// past the end stays Collapsed.
    /// </summary>
    private Visibility ConcealedVisibilityFor(int index)
    {
        return FieldFor(index)?.Concealed == true ? Visibility.Visible : Visibility.Collapsed;
    }
}

/// <summary>
/// A folder node. Id, Name and ParentId come from storage, and the init-only extras (Depth,
/// HasChildren, IsExpanded, ItemCount) are set when the folder tree is laid out.
/// </summary>
internal sealed record FolderSummary(
    string Id,
    string Name,
    string? ParentId,
    string? Icon,
    string CreatedAt,
    string UpdatedAt)
{
    /// <summary>
    /// The constructor parameters share the property names, hence the explicit this.
    /// </summary>
    public FolderSummary(string Id, string Name, string? Icon, string Color, string? ParentId, int SortOrder)
        : this(Id, Name, ParentId, Icon, "", "")
    {
        // This overload leaves CreatedAt and UpdatedAt as empty strings. Icon and ParentId also
        // come in a different order than in the primary constructor, so positional arguments must
        // follow this signature.
        this.Color = Color;
        this.SortOrder = SortOrder;
    }

    public string Color { get; init; } = "";
    public int SortOrder { get; init; }
    /// <summary>
    /// The initializer runs only at construction. A with-expression that changes Name copies the
    /// old DisplayName unchanged unless DisplayName is set as well.
    /// </summary>
    public string DisplayName { get; init; } = Name;
    public int ItemCount { get; init; }
    public int Depth { get; init; }
    public bool HasChildren { get; init; }
    /// <summary>
    /// Folders start expanded, so a newly built tree shows all children until IsExpanded is set to
    /// false.
    /// </summary>
    public bool IsExpanded { get; init; } = true;
    /// <summary>
    /// Depends only on whether ParentId is null, not on depth. A folder two levels down also reads
    /// "Nested folder".
    /// </summary>
    public string PathDisplay => ParentId is null ? "Root / All Entries" : "Nested folder";
    /// <summary>
    /// Indent grows linearly with depth. Depth 2 gives a left margin of 24 in the sidebar and 28 in
    /// the picker.
    /// </summary>
    public Thickness SidebarIndent => new(Depth * 12, 0, 0, 0);
    public Thickness PickerIndent => new(Depth * 14, 0, 0, 0);
    /// <summary>
    /// Only a zero-length Id hides the item count in the picker. Any other Id shows it.
    /// </summary>
    public Visibility PickerCountVisibility =>
        Id.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Leaf folders hide the chevron whatever the value of IsExpanded.
    /// </summary>
    public Visibility ChevronVisibility =>
        HasChildren ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Picks one of two glyph strings from IsExpanded alone, so it changes only when a new record
    /// is made with a different IsExpanded.
    /// </summary>
    public string ChevronGlyph => IsExpanded ? "\uE70D" : "\uE76C";
    /// <summary>
    /// Passes the stored Icon and a fallback glyph string to NativeIconCatalog.GlyphFor, and
    /// recomputes the result on every read.
    /// </summary>
    public string NativeGlyph => NativeIconCatalog.GlyphFor(Icon, "\uE8B7");
}
