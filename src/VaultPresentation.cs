using System.ComponentModel;
using System.Globalization;
using System.Text.Json.Serialization;

namespace WelleZo;

internal sealed record ItemTypeCollection(
    string Type,
    string Label,
    string NativeGlyph,
    int Count);

internal sealed record RecentVaultEntry(string Path, string Name, DateTimeOffset LastOpenedAt)
    : INotifyPropertyChanged
{
    /// <summary>
    /// Default width until layout reports a measured card width.
    /// </summary>
    private double cardWidth = 238;

    [JsonIgnore]
    public string LastOpenedDisplay =>
        LastOpenedAt.ToLocalTime().ToString("d", CultureInfo.CurrentCulture);

    /// <summary>Latest card width from <see cref="MainWindow.ApplyRecentVaultCardWidth"/>. Kept
    /// off the JSON shape because vault ordering is the durable state; geometry is an
    /// observation.</summary>
    [JsonIgnore]
    public double CardWidth
    {
        get => cardWidth;
        set
        {
            // Changes under 0.01 are ignored, so repeated relayouts with floating-point noise
            // raise no notice.
            if (Math.Abs(cardWidth - value) < 0.01) return;
            cardWidth = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CardWidth)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
