/*
 * Holds one TOTP entry for display. Fixed settings come from the constructor. The current code and
 * its countdown are pushed in through UpdateCode, which notifies bound views only of values that
 * actually changed.
 */
using System.ComponentModel;

namespace WelleZo;

internal sealed class TotpSummary : INotifyPropertyChanged
{
    /// <summary>
    /// Starts empty, so the first non-empty code always raises notifications.
    /// </summary>
    private string code = "";
    private long secondsRemaining;

    internal TotpSummary(string id, string label, string issuer, int digits, int period, bool isPrimary)
    {
        Id = id;
        Label = label;
        Issuer = issuer;
        Digits = digits;
        Period = period;
        IsPrimary = isPrimary;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id { get; }
    public string Label { get; }
    public string Issuer { get; }
    public int Digits { get; }
    public int Period { get; }
    public bool IsPrimary { get; }
    public string LabelDisplay => IsPrimary ? Label + " · Primary" : Label;
    public string Code => code;

    /// <summary>
    /// Six- and eight-digit codes are split in half for reading, e.g. "123456" becomes "123 456";
    /// other lengths, including the empty code, pass through unchanged.
    /// </summary>
    public string CodeDisplay => code.Length switch
    {
        6 => code[..3] + " " + code[3..],
        8 => code[..4] + " " + code[4..],
        _ => code
    };

    public string SecondsDisplay => $"{secondsRemaining}s";

    public void UpdateCode(string nextCode, long nextSecondsRemaining)
    {
        if (!string.Equals(code, nextCode, StringComparison.Ordinal))
        {
            code = nextCode;
            Notify(nameof(Code));
            Notify(nameof(CodeDisplay));
        }

        if (secondsRemaining != nextSecondsRemaining)
        {
            secondsRemaining = nextSecondsRemaining;
            Notify(nameof(SecondsDisplay));
        }
    }

    /// <summary>
    /// Resets to an empty code and 0 seconds, notifying only for fields that held something else.
    /// </summary>
    public void ClearCode()
        => UpdateCode("", 0);

    private void Notify(string property)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
