/*
 * Turns one stored item's summary into a bindable row and tile model for WinUI lists, mapping the
 * positional record values to display strings, brushes, visibilities, grid sizes and paddings. The
 * positional values are init-only, so view state alone changes after construction: selection,
 * density, hover, open state, mixed-collection mode, responsive table layout, card palette, tile
 * size and identity group header. Each of these setters returns early when the value is unchanged;
 * otherwise it raises PropertyChanged for the computed properties that read it, so bindings query
 * them again. Computed properties are worked out afresh on every read, and each brush getter
 * builds a new brush.
 */
using System;
using System.Text.Json.Serialization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using System.Linq;
using Windows.UI;

namespace WelleZo;

/// <summary>
/// The positional values feed every computed property below; the Preview value supplies the
/// type-specific card, identity, license, API, SSH, Wi-Fi and custom-field text.
/// </summary>
internal sealed record ItemSummary(
        string Id,
        string Name,
        string Type,
        string Username,
        string Url,
        string[] Tags,
        string? FolderId,
        bool Favorite,
        bool HasPassword,
        string PasswordStrengthLabel,
        int PasswordLength,
        bool HasTotp,
        string? CreatedAt,
        string? UpdatedAt,
        string? LastUsedAt,
        string? ExpiresAt,
        string? DeletedAt,
        string? PurgeAfter,
        int HistoryCount,
        ItemCollectionPreview Preview) : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Like the other view-state fields, this is plain state with no backing in the positional
    /// data, and it starts false.
    /// </summary>
    private bool isSelected;
    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (isSelected == value)
            {
                return;
            }

            isSelected = value;

            PropertyChanged?.Invoke(this, new(nameof(IsSelected)));
        }
    }

    private bool compactDisplay;
    /// <summary>
    /// Density switch: a change re-raises every property whose output depends on compact mode,
    /// through NotifyDensityProperties.
    /// </summary>
    public bool CompactDisplay
    {
        get => compactDisplay;
        set
        {
            if (compactDisplay == value)
            {
                return;
            }

            compactDisplay = value;
            NotifyDensityProperties();
        }
    }

    private bool rowHovered;
    /// <summary>
    /// The change raises RowBackground rather than RowHovered, since only the background brush
    /// reads this flag.
    /// </summary>
    public bool RowHovered
    {
        get => rowHovered;
        set
        {
            if (rowHovered == value)
            {
                return;
            }

            rowHovered = value;
            PropertyChanged?.Invoke(this, new(nameof(RowBackground)));
        }
    }

    private bool isOpen;
    /// <summary>
    /// Shares RowBackground with RowHovered; an open row's tint takes precedence over the hover
    /// tint.
    /// </summary>
    public bool IsOpen
    {
        get => isOpen;
        set
        {
            if (isOpen == value)
            {
                return;
            }

            isOpen = value;
            PropertyChanged?.Invoke(this, new(nameof(RowBackground)));
        }
    }

    /// <summary>
    /// Layout state written only by ApplyResponsiveTableLayout; all three columns start visible
    /// with 24 units of horizontal padding.
    /// </summary>
    private bool showTableUrlColumn = true;
    private bool showTableTagsColumn = true;
    private bool showTableSecurityColumn = true;
    private double tableHorizontalPadding = 24;

    private double collectionTileWidth = 388;
    [JsonIgnore]
    public double CollectionTileWidth
    {
        get => collectionTileWidth;
        set
        {
            // A difference below 0.01 counts as equal, so layout passes that report tiny
            // floating-point drift raise no notification.
            if (Math.Abs(collectionTileWidth - value) < 0.01)
            {
                return;
            }

            collectionTileWidth = value;
            PropertyChanged?.Invoke(this, new(nameof(CollectionTileWidth)));
        }
    }

    private double collectionTileHeight = 236;
    [JsonIgnore]
    public double CollectionTileHeight
    {
        get => collectionTileHeight;
        set
        {
            if (Math.Abs(collectionTileHeight - value) < 0.01)
            {
                return;
            }

            collectionTileHeight = value;
            PropertyChanged?.Invoke(this, new(nameof(CollectionTileHeight)));
        }
    }

    private int cardPaletteIndex;
    [JsonIgnore]
    public int CardPaletteIndex
    {
        get => cardPaletteIndex;
        set
        {
            // Out-of-range input is clamped before the comparison, so 5 becomes 2 and -1 becomes
            // 0. The notifications go to the two palette brushes, which are what bindings read.
            var clamped = Math.Clamp(value, 0, 2);
            if (cardPaletteIndex == clamped)
            {
                return;
            }

            cardPaletteIndex = clamped;
            PropertyChanged?.Invoke(this, new(nameof(CardCollectionBackground)));
            PropertyChanged?.Invoke(this, new(nameof(CardCollectionBorderBrush)));
        }
    }

    /// <summary>
    /// Palette 0 is the default arm, so any value other than 1 or 2 gets the first gradient. Each
    /// palette shares the same dark middle stop.
    /// </summary>
    [JsonIgnore]
    public Brush CardCollectionBackground =>
        CardPaletteIndex switch
        {
            1 => CreateCollectionGradient(Color.FromArgb(255, 6, 78, 59), Color.FromArgb(255, 17, 24, 39), Color.FromArgb(255, 8, 51, 68)),
            2 => CreateCollectionGradient(Color.FromArgb(255, 69, 44, 20), Color.FromArgb(255, 17, 24, 39), Color.FromArgb(255, 76, 29, 46)),
            _ => CreateCollectionGradient(Color.FromArgb(255, 49, 46, 129), Color.FromArgb(255, 17, 24, 39), Color.FromArgb(255, 46, 16, 101))
        };

    [JsonIgnore]
    public Brush CardCollectionBorderBrush => new SolidColorBrush(CardPaletteIndex switch
    {
        1 => Color.FromArgb(255, 31, 107, 92),
        2 => Color.FromArgb(255, 107, 74, 39),
        _ => Color.FromArgb(255, 67, 56, 202)
    });

    /// <summary>
    /// CompactDisplay triggers this list. UpdatedVisibility is also raised by
    /// MixedCollectionDisplay, because it reads both flags.
    /// </summary>
    private void NotifyDensityProperties()
    {
        PropertyChanged?.Invoke(this, new(nameof(NameSecondaryVisibility)));
        PropertyChanged?.Invoke(this, new(nameof(UpdatedVisibility)));
        PropertyChanged?.Invoke(this, new(nameof(UrlDensityDisplay)));
        PropertyChanged?.Invoke(this, new(nameof(TagChips)));
        PropertyChanged?.Invoke(this, new(nameof(RowBackground)));
        PropertyChanged?.Invoke(this, new(nameof(RowPadding)));
    }

    /// <summary>
    /// Takes the whole responsive layout in one call. If any of the four inputs differs, all four
    /// are stored and nine properties are raised. LoginUrlVisibility and MixedTypeVisibility are
    /// among them because both pass through TableUrlColumnVisibility.
    /// </summary>
    public void ApplyResponsiveTableLayout(
        bool showUrlColumn,
        bool showTagsColumn,
        bool showSecurityColumn,
        double horizontalPadding)
    {
        // Padding is compared with the same 0.01 tolerance as the tile sizes; the flags must match
        // exactly.
        if (showTableUrlColumn == showUrlColumn
            && showTableTagsColumn == showTagsColumn
            && showTableSecurityColumn == showSecurityColumn
            && Math.Abs(tableHorizontalPadding - horizontalPadding) < 0.01)
        {
            return;
        }

        showTableUrlColumn = showUrlColumn;
        showTableTagsColumn = showTagsColumn;
        showTableSecurityColumn = showSecurityColumn;
        tableHorizontalPadding = horizontalPadding;

        this.PropertyChanged?.Invoke(this, new(nameof(TableUrlColumnWidth)));
        this.PropertyChanged?.Invoke(this, new(nameof(TableTagsColumnWidth)));
        this.PropertyChanged?.Invoke(this, new(nameof(TableSecurityColumnWidth)));
        this.PropertyChanged?.Invoke(this, new(nameof(TableUrlColumnVisibility)));
        this.PropertyChanged?.Invoke(this, new(nameof(LoginUrlVisibility)));
        this.PropertyChanged?.Invoke(this, new(nameof(MixedTypeVisibility)));
        this.PropertyChanged?.Invoke(this, new(nameof(TableTagsColumnVisibility)));
        this.PropertyChanged?.Invoke(this, new(nameof(TableSecurityColumnVisibility)));
        this.PropertyChanged?.Invoke(this, new(nameof(RowPadding)));
    }

    /// <summary>
    /// Visible columns share the spare width by star weight. With all three shown, the URL, tags
    /// and security columns split it 1.35 : 1.35 : 1. A hidden column gets a fixed width of zero
    /// instead.
    /// </summary>
    public GridLength TableUrlColumnWidth => showTableUrlColumn
        ? new GridLength(1.35, GridUnitType.Star)
        : new GridLength(0);

    public GridLength TableTagsColumnWidth => showTableTagsColumn
        ? new GridLength(1.35, GridUnitType.Star)
        : new GridLength(0);

    public GridLength TableSecurityColumnWidth => showTableSecurityColumn
        ? new GridLength(1, GridUnitType.Star)
        : new GridLength(0);

    public Visibility TableUrlColumnVisibility => showTableUrlColumn
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility TableTagsColumnVisibility => showTableTagsColumn
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility TableSecurityColumnVisibility => showTableSecurityColumn
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// Tags is joined as is, so an empty array gives an empty string.
    /// </summary>
    public string TagsText => string.Join(", ", Tags);
    public string TypeLabel => WelleZo.ItemTypeProfile.LabelFor(Type);
    /// <summary>
    /// When the username is null, empty or whitespace, the row shows the type label in the second
    /// line instead.
    /// </summary>
    public string NameSecondaryDisplay => string.IsNullOrWhiteSpace(Username) ? TypeLabel : Username;
    public Visibility NameSecondaryVisibility => CompactDisplay ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Hidden only when compact in a single-type collection; mixed collections keep the updated
    /// column at both densities.
    /// </summary>
    public Visibility UpdatedVisibility => !MixedCollectionDisplay && CompactDisplay
        ? Visibility.Collapsed
        : Visibility.Visible;

    public string UrlDensityDisplay
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Url))
            {
                return "-";
            }

            if (!CompactDisplay)
            {
                return Url;
            }

            return Uri.TryCreate(Url.Contains("://", StringComparison.Ordinal) ? Url : $"https://{Url}", UriKind.Absolute, out var uri)
                    && uri.Host.Length > 0
                ? uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host
                : Url;
        }
    }

    private bool mixedCollectionDisplay;

    [JsonIgnore]
    public bool MixedCollectionDisplay
    {
        get => mixedCollectionDisplay;
        set
        {
            if (mixedCollectionDisplay == value)
            {
                return;
            }

            mixedCollectionDisplay = value;
            // In mixed-collection mode the URL and security columns swap their content, so all
            // five dependent visibilities are raised together.
            foreach (var property in new[]
            {
                nameof(LoginUrlVisibility),
                nameof(MixedTypeVisibility),
                nameof(LoginSecurityVisibility),
                nameof(TypeSecurityVisibility),
                nameof(UpdatedVisibility)
            })
            {
                PropertyChanged?.Invoke(this, new(property));
            }
        }
    }

    /// <summary>
    /// LoginUrlVisibility and MixedTypeVisibility are never visible together. Whichever one mixed
    /// mode selects still follows the responsive URL column's visibility.
    /// </summary>
    public Visibility LoginUrlVisibility => MixedCollectionDisplay
        ? Visibility.Collapsed
        : TableUrlColumnVisibility;

    public Visibility MixedTypeVisibility => MixedCollectionDisplay
        ? TableUrlColumnVisibility
        : Visibility.Collapsed;

    /// <summary>
    /// The comparison is ordinal and case-sensitive against "login".
    /// </summary>
    public bool IsLogin => Type == "login";
    public Visibility LoginActionsVisibility => IsLogin ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Outside mixed mode exactly one of this and TypeSecurityVisibility is visible, chosen by
    /// IsLogin; in mixed mode both are collapsed.
    /// </summary>
    public Visibility LoginSecurityVisibility => IsLogin && !MixedCollectionDisplay
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility TypeSecurityVisibility => !IsLogin && !MixedCollectionDisplay
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// Worked out from HasPassword and PasswordLength alone; the PasswordStrengthLabel value is not
    /// read here. A length of 10 gives Medium, because it is not below 8 but is below 12.
    /// </summary>
    public string EntryStrengthLabel => !HasPassword ? "None" :
        PasswordLength < 8 ? "Weak" :
        PasswordLength < 12 ? "Medium" : "Strong";

    /// <summary>
    /// "None" falls to the default arm and gets the same slate colour as an unset favourite.
    /// </summary>
    public Brush EntryStrengthForeground => new SolidColorBrush(EntryStrengthLabel switch
    {
        "Weak" => Color.FromArgb(255, 248, 113, 113),
        "Medium" => Color.FromArgb(255, 250, 204, 21),
        "Strong" => Color.FromArgb(255, 74, 222, 128),
        _ => Color.FromArgb(255, 100, 116, 139)
    });

    public Brush FavoriteForeground => new SolidColorBrush(
        Favorite ? Color.FromArgb(255, 250, 204, 21) : Color.FromArgb(255, 100, 116, 139));
    public Brush TypedFavoriteForeground => new SolidColorBrush(
        Favorite ? Color.FromArgb(255, 253, 224, 71) : Color.FromArgb(255, 100, 116, 139));
    public Visibility TotpBadgeVisibility => HasTotp ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The three tints share one colour and differ only in alpha: 128 when open, 77 when hovered,
    /// and fully transparent otherwise.
    /// </summary>
    public Brush RowBackground => new SolidColorBrush(
        IsOpen ? Color.FromArgb(128, 30, 41, 59) :
        RowHovered ? Color.FromArgb(77, 30, 41, 59) :
        Color.FromArgb(0, 30, 41, 59));

    /// <summary>
    /// Only the vertical padding depends on density, 2 in compact mode and 6 otherwise. The
    /// horizontal padding comes from the responsive layout.
    /// </summary>
    public Thickness RowPadding => CompactDisplay
        ? new Thickness(tableHorizontalPadding, 2, tableHorizontalPadding, 2)
        : new Thickness(tableHorizontalPadding, 6, tableHorizontalPadding, 6);

    /// <summary>
    /// Compact rows with more than two tags show the first tag plus a neutral overflow chip
    /// counting the rest, so five tags give the first tag and "+4". In every other case each tag
    /// goes through ForTag.
    /// </summary>
    public EntryTagChip[] TagChips => CompactDisplay && Tags.Length > 2
        ? new[] { EntryTagChip.Neutral(Tags[0]), EntryTagChip.Neutral($"+{Tags.Length - 1}") }
        : Tags.Select(EntryTagChip.ForTag).ToArray();

    public string FavoriteIcon => Favorite ? "\uE735" : "\uE734";
    public Visibility FavoriteMarkerVisibility => Favorite ? Visibility.Visible : Visibility.Collapsed;
    public string TotpIcon => HasTotp ? "\u2713" : string.Empty;
    /// <summary>
    /// Zero width lets the badge column collapse for items without TOTP.
    /// </summary>
    public double TotpBadgeWidth => HasTotp ? 18 : 0;
    /// <summary>
    /// DeletedAt marks a trashed item. A null value shows the normal actions and any value shows
    /// the trash actions, so exactly one of the two sets is visible.
    /// </summary>
    public Visibility NormalActionsVisibility => DeletedAt is null ? Visibility.Visible : Visibility.Collapsed;
    public Visibility TrashActionsVisibility => DeletedAt is null ? Visibility.Collapsed : Visibility.Visible;
    public string NoteExcerptDisplay => string.IsNullOrWhiteSpace(Preview.NoteExcerpt) ? "No content yet" : Preview.NoteExcerpt!;
    public string CardBrandDisplay => string.IsNullOrWhiteSpace(Preview.CardBrand) ? "PAYMENT CARD" : Preview.CardBrand!.ToUpperInvariant();
    public string CardNumberDisplay => string.IsNullOrWhiteSpace(Preview.CardLastFour) ? "Card number not added" : $"••••  ••••  ••••  {Preview.CardLastFour}";
    public string CardholderDisplay => string.IsNullOrWhiteSpace(Preview.CardholderName) ? "Not added" : Preview.CardholderName!;
    /// <summary>
    /// Falls back to "--/--" only when both parts are blank. Otherwise a null part becomes "--", so
    /// month "07" with a null year shows "07/--".
    /// </summary>
    public string CardExpiryDisplay => string.IsNullOrWhiteSpace(Preview.CardExpiryMonth) && string.IsNullOrWhiteSpace(Preview.CardExpiryYear) ? "--/--" : $"{Preview.CardExpiryMonth ?? "--"}/{Preview.CardExpiryYear ?? "--"}";
    public string IdentityNameDisplay => string.IsNullOrWhiteSpace(Preview.IdentityName) ? Name : Preview.IdentityName!;
    /// <summary>
    /// Groups identities by the first non-whitespace character, upper-cased invariantly. The name
    /// falls back to Name through IdentityNameDisplay, and a blank result maps to "#".
    /// </summary>
    public string IdentityGroupKey
    {
        get
        {
            var normalized = IdentityNameDisplay.TrimStart();
            return normalized.Length == 0 ? "#" : char.ToUpperInvariant(normalized[0]).ToString();
        }
    }

    private string identityGroupHeader = "";
    [JsonIgnore]
    public string IdentityGroupHeader
    {
        get => identityGroupHeader;
        set
        {
            // Null is stored as an empty string, so an empty header and a cleared header compare
            // equal and both collapse the header.
            var normalized = value ?? "";
            if (string.Equals(identityGroupHeader, normalized, StringComparison.Ordinal))
            {
                return;
            }

            identityGroupHeader = normalized;
            PropertyChanged?.Invoke(this, new(nameof(IdentityGroupHeader)));
            PropertyChanged?.Invoke(this, new(nameof(IdentityGroupHeaderVisibility)));
        }
    }

    [JsonIgnore]
    public Visibility IdentityGroupHeaderVisibility => IdentityGroupHeader.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    public string IdentityInitials
    {
        get
        {
            // Only the first two space-separated words are used, so "ada byron king" gives "AB". A
            // name with no words gives "ID".
            var initials = IdentityNameDisplay
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Take(2)
                .Where(part => part.Length > 0)
                .Select(part => char.ToUpperInvariant(part[0]))
                .ToArray();
            return initials.Length == 0 ? "ID" : new string(initials);
        }
    }

    public string IdentityCompanyDisplay => string.IsNullOrWhiteSpace(Preview.IdentityCompany) ? Name : Preview.IdentityCompany!;
    public string IdentityContactDisplay => string.IsNullOrWhiteSpace(Preview.IdentityContact) ? "No contact details" : Preview.IdentityContact!;
    public string IdentityLocationDisplay => string.IsNullOrWhiteSpace(Preview.IdentityLocation) ? "No location added" : Preview.IdentityLocation!;
    public string LicenseProductDisplay => string.IsNullOrWhiteSpace(Preview.LicenseProduct) ? Name : Preview.LicenseProduct!;
    public string LicenseVersionDisplay => string.IsNullOrWhiteSpace(Preview.LicenseVersion) ? "—" : Preview.LicenseVersion!;
    public string LicenseOwnerDisplay => string.IsNullOrWhiteSpace(Preview.LicenseLicensedTo) ? "Not assigned" : Preview.LicenseLicensedTo!;
    public string LicenseKeyDisplay => string.IsNullOrWhiteSpace(Preview.LicenseLastFour) ? "Not added" : $"•••• {Preview.LicenseLastFour}";
    /// <summary>
    /// Read against the current clock on every access. Nothing in this type raises a change
    /// notification for it as time passes, so a status shown on screen changes only when it is
    /// re-read.
    /// </summary>
    public string LicenseStatusDisplay
    {
        get
        {
            if (string.IsNullOrWhiteSpace(ExpiresAt))
            {
                return "Perpetual";
            }

            if (!DateTimeOffset.TryParse(ExpiresAt, out var expires))
            {
                return "Date error";
            }

            var remaining = expires - DateTimeOffset.UtcNow;
            // Any past expiry is "Expired". From now up to and including 30 days ahead it is
            // "Expiring soon", and anything later is "Active".
            return remaining < TimeSpan.Zero ? "Expired" :
                remaining <= TimeSpan.FromDays(30) ? "Expiring soon" :
                "Active";
        }
    }

    /// <summary>
    /// "Date error" is not listed in these switches, so it falls to the neutral default colours
    /// used for unknown statuses.
    /// </summary>
    [JsonIgnore]
    public Brush LicenseStatusBackground => new SolidColorBrush(LicenseStatusDisplay switch
    {
        "Active" or "Perpetual" => Color.FromArgb(255, 18, 58, 42),
        "Expiring soon" => Color.FromArgb(255, 59, 45, 24),
        "Expired" => Color.FromArgb(255, 59, 24, 32),
        _ => Color.FromArgb(255, 30, 41, 59)
    });

    [JsonIgnore]
    public Brush LicenseStatusBorderBrush => new SolidColorBrush(LicenseStatusDisplay switch
    {
        "Active" or "Perpetual" => Color.FromArgb(255, 30, 93, 73),
        "Expiring soon" => Color.FromArgb(255, 105, 65, 27),
        "Expired" => Color.FromArgb(255, 107, 36, 48),
        _ => Color.FromArgb(255, 51, 65, 85)
    });

    [JsonIgnore]
    public Brush LicenseStatusForeground => new SolidColorBrush(LicenseStatusDisplay switch
    {
        "Active" or "Perpetual" => Color.FromArgb(255, 110, 231, 183),
        "Expiring soon" => Color.FromArgb(255, 252, 211, 77),
        "Expired" => Color.FromArgb(255, 252, 165, 165),
        _ => Color.FromArgb(255, 148, 163, 184)
    });
    public string ApiServiceDisplay => string.IsNullOrWhiteSpace(Preview.ApiService) ? Name : Preview.ApiService!;
    public string ApiEnvironmentDisplay => string.IsNullOrWhiteSpace(Preview.ApiEnvironment) ? "Unspecified" : Preview.ApiEnvironment!;
    public string ApiEndpointDisplay => string.IsNullOrWhiteSpace(Preview.ApiEndpoint) ? "No endpoint" : Preview.ApiEndpoint!;
    public string ApiKeyDisplay => string.IsNullOrWhiteSpace(Preview.ApiKeyLastFour) ? "Not added" : $"•••• {Preview.ApiKeyLastFour}";
    public string SshDestinationDisplay
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Preview.SshHostname))
            {
                return "Host not configured";
            }

            var userPart = string.IsNullOrWhiteSpace(Preview.SshUsername) ? "" : $"{Preview.SshUsername}@";
            var portPart = Preview.SshPort.HasValue ? $" -p {Preview.SshPort}" : "";
            return $"ssh {userPart}{Preview.SshHostname}{portPart}";
        }
    }

    public string SshFingerprintDisplay => string.IsNullOrWhiteSpace(Preview.SshFingerprint) ? "Not added" : Preview.SshFingerprint!;
    public string SshKeyMaterialDisplay => Preview.SshHasPrivateKey ? "Encrypted private key" : "No private key";
    public string WifiSsidDisplay => string.IsNullOrWhiteSpace(Preview.WifiSsid) ? Name : Preview.WifiSsid!;
    public string WifiSecurityDisplay => string.IsNullOrWhiteSpace(Preview.WifiSecurity) ? "Security not set" : Preview.WifiSecurity!;
    public string WifiModeDisplay => Preview.WifiHidden ? "Hidden network" : "Broadcast network";

    [JsonIgnore]
    public Brush WifiCollectionIconBackground => new SolidColorBrush(Preview.WifiHidden
        ? Color.FromArgb(20, 100, 116, 139)
        : Color.FromArgb(20, 129, 140, 248));

    [JsonIgnore]
    public Brush WifiCollectionIconForeground => new SolidColorBrush(Preview.WifiHidden
        ? Color.FromArgb(255, 100, 116, 139)
        : Color.FromArgb(255, 165, 180, 252));

    [JsonIgnore]
    public Visibility WifiHiddenIconVisibility => Preview.WifiHidden ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Singular only for exactly one, so 0 gives "0 fields" and 1 gives "1 field". The count comes
    /// from CustomFieldCount, while the list below comes from the CustomFields array.
    /// </summary>
    public string CustomFieldCountDisplay => $"{Preview.CustomFieldCount} field{(Preview.CustomFieldCount == 1 ? "" : "s")}";
    public string CustomFieldsDisplay => Preview.CustomFields.Length == 0
        ? "No visible fields"
        : string.Join("    ·    ", Preview.CustomFields.Select(item => item.Display));
    public string HistoryCountDisplay => $"{HistoryCount} version{(HistoryCount == 1 ? "" : "s")}";

    /// <summary>
    /// When UpdatedAt does not parse as a date, it is returned unchanged. Otherwise the local
    /// calendar date is compared with today and yesterday, and older dates use the current
    /// culture's month name.
    /// </summary>
    public string UpdatedDisplay
    {
        get
        {
            if (!DateTimeOffset.TryParse(UpdatedAt, out var parsed))
            {
                return UpdatedAt!;
            }

            var local = parsed.LocalDateTime;
            if (local.Date == DateTime.Today)
            {
                return "Today";
            }

            return local.Date == DateTime.Today.AddDays(-1)
                ? "Yesterday"
                : local.ToString("MMM d, yyyy");
        }
    }

    public string NoteUpdatedDisplay
    {
        get
        {
            if (!DateTimeOffset.TryParse(UpdatedAt, out var parsed))
            {
                return "Updated recently";
            }

            // A timestamp in the future is clamped to zero and shows "Updated just now".
            var elapsed = DateTimeOffset.UtcNow - parsed.ToUniversalTime();
            if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;

            // Each bucket floors its unit: 90 minutes gives "Updated 1h ago" and 50 hours gives
            // "Updated 2d ago". From seven days on, an absolute date is shown.
            var minutes = (int)Math.Floor(elapsed.TotalMinutes);
            if (minutes < 1) return "Updated just now";
            if (minutes < 60) return $"Updated {minutes}m ago";

            var hours = (int)Math.Floor(elapsed.TotalHours);
            if (hours < 24) return $"Updated {hours}h ago";

            var days = (int)Math.Floor(elapsed.TotalDays);
            if (days < 7) return $"Updated {days}d ago";

            var local = parsed.LocalDateTime;
            // The year is left out for dates in the current local year.
            var absolute = local.Year == DateTime.Today.Year
                ? local.ToString("MMM d")
                : local.ToString("MMM d, yyyy");
            return $"Updated {absolute}";
        }
    }

    /// <summary>
    /// A diagonal gradient from the top-left corner to the bottom-right corner. The middle stop
    /// sits at 0.55, just past the centre, so the dark middle colour covers the centre of the tile.
    /// </summary>
    private static LinearGradientBrush CreateCollectionGradient(Color start, Color middle, Color end) => new()
    {
        StartPoint = new(0, 0),
        EndPoint = new(1, 1),
        GradientStops =
        {
            new GradientStop { Color = start, Offset = 0 },
            new GradientStop { Color = middle, Offset = 0.55 },
            new GradientStop { Color = end, Offset = 1 }
        }
    };
}
