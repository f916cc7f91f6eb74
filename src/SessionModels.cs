/*
 * Immutable records carry session and device-enrollment data, and add computed properties that
 * turn it into WinUI display text, brushes and visibilities. Timestamps stay as strings and are
 * only parsed when formatted, so unparseable text is shown as it is. In DeviceGrantSummary, a
 * case-insensitive "active" status picks the active styling and shows the revoke action.
 */
using System;

namespace WelleZo;

internal sealed record SessionSummary(
    ulong SessionId,
    string VaultId,
    int Items,
    int Folders,
    int SettingsKeys,
    bool Dirty,
    bool HasKeyfile
);

internal sealed record DeviceUnlockEnrollment(
    string VaultId,
    string DeviceId,
    byte[] Bytes
);

internal sealed record DeviceEnrollmentRequest(
    string Code,
    string Fingerprint,
    string DeviceId,
    string RequestedAt,
    string ExpiresAt
)
{
    /// <summary>
    /// Parses ExpiresAt and shows it in local time with the short "g" pattern. Text that doesn't
    /// parse, such as "soon", is returned unchanged.
    /// </summary>
    public string ExpiresDisplay =>
        DateTimeOffset.TryParse(ExpiresAt, out var parsed) ? parsed.LocalDateTime.ToString("g") : ExpiresAt;
}

internal sealed record DeviceEnrollmentReview(
    string Fingerprint,
    string DeviceId,
    string RequestedAt,
    string ExpiresAt
)
{
    public string ExpiresDisplay =>
        DateTimeOffset.TryParse(ExpiresAt, out var parsed) ? parsed.LocalDateTime.ToString("g") : ExpiresAt;
}

internal sealed record DeviceGrantSummary(
    string DeviceId,
    string Status,
    string CreatedAt,
    string RevokedAt,
    bool IsCurrent
)
{
    /// <summary>
    /// Keeps the first 12 characters and adds "...", so a 20-character id shows as 15 characters.
    /// Ids of 12 characters or fewer are shown whole.
    /// </summary>
    public string DeviceDisplay => DeviceId.Length <= 12 ? DeviceId : DeviceId[..12] + "...";
    public string CurrentDisplay => IsCurrent ? "This device" : "";
    public string StatusDisplay => Status;
    /// <summary>
    /// Each read builds a new brush. Any status other than "active", including unknown ones, gets
    /// the second colour. Alpha 0x1A keeps the background faint beside the opaque foreground.
    /// </summary>
    public Microsoft.UI.Xaml.Media.Brush StatusBackground =>
        new Microsoft.UI.Xaml.Media.SolidColorBrush(
            Status.Equals("active", StringComparison.OrdinalIgnoreCase)
                ? Windows.UI.Color.FromArgb(0x1A, 0x10, 0xB9, 0x81)
                : Windows.UI.Color.FromArgb(0x1A, 0xEF, 0x44, 0x44));
    public Microsoft.UI.Xaml.Media.Brush StatusForeground =>
        new Microsoft.UI.Xaml.Media.SolidColorBrush(
            Status.Equals("active", StringComparison.OrdinalIgnoreCase)
                ? Windows.UI.Color.FromArgb(0xFF, 0x6E, 0xE7, 0xB7)
                : Windows.UI.Color.FromArgb(0xFF, 0xFC, 0xA5, 0xA5));
    public string AddedDisplay
    {
        get
        {
            var createdDisplay = DateTimeOffset.TryParse(CreatedAt, out var parsedCreated)
                ? parsedCreated.LocalDateTime.ToString("g")
                : CreatedAt;
            // A blank RevokedAt means the grant isn't revoked, so only the added time is shown.
            if (string.IsNullOrWhiteSpace(RevokedAt))
            {
                return $"Added {createdDisplay}";
            }
            var revokedDisplay = DateTimeOffset.TryParse(RevokedAt, out var parsedRevoked)
                ? parsedRevoked.LocalDateTime.ToString("g")
                : RevokedAt;
            return $"Added {createdDisplay} · Revoked {revokedDisplay}";
        }
    }
    public Microsoft.UI.Xaml.Visibility CurrentVisibility => IsCurrent ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    /// <summary>
    /// Uses the same case-insensitive "active" check as the brushes.
    /// </summary>
    public Microsoft.UI.Xaml.Visibility RevokeVisibility =>
        Status.Equals("active", StringComparison.OrdinalIgnoreCase)
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;
    /// <summary>
    /// For the current device, the action resets its key instead of revoking it.
    /// </summary>
    public string RevokeLabel => IsCurrent ? "Reset this device key" : "Revoke";
}
