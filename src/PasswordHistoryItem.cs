/*
 * Holds one password history entry for binding: the password stays masked until ToggleReveal flips
 * it, and each toggle notifies the three properties that depend on the reveal state.
 */
using System.ComponentModel;

namespace WelleZo;

internal sealed class PasswordHistoryItem : INotifyPropertyChanged
{
    private bool isRevealed;

    internal PasswordHistoryItem(string password, string changedAt)
    {
        Password = password;
        ChangedAt = changedAt;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Password { get; }
    public string ChangedAt { get; }
    /// <summary>
    /// At most 12 dots are shown, so a 20-character password looks the same as a 12-character one.
    /// </summary>
    public string DisplayPassword => isRevealed
        ? Password
        : new string('•', Math.Min(Password.Length, 12));
    public string RevealActionLabel => isRevealed ? "Hide" : "Show";
    public string RevealGlyph => isRevealed ? "\uED1A" : "\uE890";

    public string ChangedDisplay
    {
        get
        {
            // Parsing uses the current culture; text that fails is shown as stored, otherwise the
            // time is shown in local time.
            if (!DateTimeOffset.TryParse(ChangedAt, out var value))
            {
                return ChangedAt;
            }

            return value.LocalDateTime.ToString("MMM d, yyyy HH:mm");
        }
    }

    public string ChangedLabel => "Changed on " + ChangedDisplay;

    /// <summary>
    /// ChangedDisplay and ChangedLabel depend only on ChangedAt, so they are never notified.
    /// </summary>
    public void ToggleReveal()
    {
        isRevealed = !isRevealed;
        Notify(nameof(DisplayPassword));
        Notify(nameof(RevealActionLabel));
        Notify(nameof(RevealGlyph));
    }

    private void Notify(string property)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
