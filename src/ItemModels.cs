/*
 * Immutable records carry passkey, item-version and attachment summaries to XAML bindings, each
 * adding computed display properties over its raw fields. Dates arrive as strings and are parsed
 * only when shown, falling back to the raw text when parsing fails. State, backup flags,
 * difference counts and byte sizes become labels, brushes and Visibility values.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace WelleZo;

/// <summary>
/// Any State other than "active" (compared ignoring case) counts as hidden, so its labels, actions
/// and colors all take the hidden branch.
/// </summary>
internal sealed record PasskeySummary(string ItemId, string ItemName, string PasskeyId, string CredentialId, string RpId, string Username, string UserDisplayName, string UserHandle, string CreatedAt, string UpdatedAt, string State, bool BackupEligible, bool BackupState)
{
    /// <summary>
    /// The display name wins, then the username, then a placeholder, with whitespace-only values
    /// treated as missing.
    /// </summary>
    public string AccountDisplay => string.IsNullOrWhiteSpace(UserDisplayName) ? (string.IsNullOrWhiteSpace(Username) ? "Unnamed account" : Username) : UserDisplayName;

    public string UsernameDisplay => string.IsNullOrWhiteSpace(Username) ? "No username" : Username;

    public string StateDisplay => State.Equals("active", StringComparison.OrdinalIgnoreCase) ? "Active" : "Hidden";

    public string StateAction => State.Equals("active", StringComparison.OrdinalIgnoreCase) ? "Hide" : "Restore";

    /// <summary>
    /// Each read builds a new brush; fill and border share one color per state at alpha 26 and 77,
    /// while the text uses a lighter fully opaque color.
    /// </summary>
    public Brush StateBackground => new SolidColorBrush(State.Equals("active", StringComparison.OrdinalIgnoreCase) ? Color.FromArgb(26, 16, 185, 129) : Color.FromArgb(26, 245, 158, 11));

    public Brush StateBorderBrush => new SolidColorBrush(State.Equals("active", StringComparison.OrdinalIgnoreCase) ? Color.FromArgb(77, 16, 185, 129) : Color.FromArgb(77, 245, 158, 11));

    public Brush StateForeground => new SolidColorBrush(State.Equals("active", StringComparison.OrdinalIgnoreCase) ? Color.FromArgb(255, 110, 231, 183) : Color.FromArgb(255, 252, 211, 77));

    /// <summary>
    /// A confirmed backup outranks eligibility, so BackupEligible is only consulted when
    /// BackupState is false.
    /// </summary>
    public string BackupDisplay => BackupState ? "Confirmed encrypted backup" : BackupEligible ? "Encrypted here; backup not confirmed" : "Encrypted here; not backup eligible";

    public string UpdatedDisplay => DateTimeOffset.TryParse(UpdatedAt, out var parsed)
        ? parsed.LocalDateTime.ToShortDateString()
        : UpdatedAt;
}

internal sealed record ItemVersionSummary(string Id, string CapturedAt, string Reason, string[] ChangedFields, ItemVersionDifference[] Differences)
{
    public string CapturedDisplay => DateTimeOffset.TryParse(CapturedAt, out var parsed)
        ? parsed.LocalDateTime.ToString("MMM d, yyyy HH:mm")
        : CapturedAt;

    /// <summary>
    /// Each hyphen becomes a space, so "a-b-c" shows as "a b c".
    /// </summary>
    public string ReasonDisplay => Reason.Replace("-", " ", StringComparison.Ordinal);

    public string ChangedFieldsDisplay => ChangedFields.Length == 0
        ? "No material field difference."
        : $"Changed: {string.Join(", ", ChangedFields)}";

    /// <summary>
    /// This and NoDifferencesVisibility are complementary, so exactly one of them is visible.
    /// </summary>
    public Visibility DifferencesVisibility => Differences.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility NoDifferencesVisibility => Differences.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
}

internal sealed record ItemVersionDifference(string Field, string Historical, string Current)
{
    public string HistoricalDisplay => $"Then: {Historical}";

    public string CurrentDisplay => $"Now: {Current}";
}

internal sealed record AttachmentSummary(string Id, string Name, string MimeType, long Size, string CreatedAt)
{
    /// <summary>
    /// Set only at construction; left unset, it is Visibility.Visible, the enum's default value.
    /// </summary>
    public Visibility MutationVisibility { get; init; }

    /// <summary>
    /// The thresholds are 1 MiB and 1 KiB; 1536 gives "1.5 KiB", and 1048575 gives "1024.0 KiB"
    /// because of rounding.
    /// </summary>
    public string SizeDisplay => Size switch
    {
        >= 1048576 => $"{Size / 1048576.0:0.0} MiB",
        >= 1024 => $"{Size / 1024.0:0.0} KiB",
        _ => $"{Size} B"
    };

    public string MimeTypeDisplay => string.IsNullOrWhiteSpace(MimeType) ? "application/octet-stream" : MimeType;

    /// <summary>
    /// The file type offered when the attachment is saved: the extension of its name without the
    /// dot, for example "pdf", described as "PDF file"; both are empty for a name without one.
    /// </summary>
    public string Extension => Path.GetExtension(Name).TrimStart('.');
    public string Category => Extension.Length == 0 ? "" : Extension.ToUpperInvariant() + " file";
}
