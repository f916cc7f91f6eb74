using System.Security.Cryptography;

namespace WelleZo;

/// <summary>
/// Immutable generator settings; every preset below sets Ambiguous false, six Diceware words and a
/// hyphen separator, varying only Type, Length and the class flags.
/// </summary>
internal sealed record GeneratorOptions(
    string Type,
    int Length,
    bool Lowercase,
    bool Uppercase,
    bool Numbers,
    bool Symbols,
    bool Ambiguous,
    int DicewareWords,
    string DicewareSeparator)
{
    public static GeneratorOptions StandardStrong() => new("random", 16, true, true, true, true, false, 6, "-");
    public static GeneratorOptions HighEntropy() => new("random", 32, true, true, true, true, false, 6, "-");
    public static GeneratorOptions Paranoid() => new("random", 64, true, true, true, true, false, 6, "-");
    /// <summary>
    /// Numbers is the only class flag set, with Type "pin" and six characters.
    /// </summary>
    public static GeneratorOptions PinCode() => new("pin", 6, false, false, true, false, false, 6, "-");
    public static GeneratorOptions Base64Safe() => new("random", 24, true, true, true, false, false, 6, "-");
    /// <summary>
    /// Length is 0 here, leaving DicewareWords (six) and the separator as its only size settings.
    /// </summary>
    public static GeneratorOptions Diceware() => new("diceware", 0, true, false, false, false, false, 6, "-");
}

/// <summary>
/// One generation's result: the password, integer entropy, charset details, a strength label, three
/// crack-time estimates as text, and warnings.
/// </summary>
internal sealed record GeneratedPassword(
    string Password,
    int Entropy,
    int CharsetSize,
    string CharsetSummary,
    string StrengthLabel,
    string EstimatedOnlineThrottled,
    string EstimatedOfflineSlowHash,
    string EstimatedOfflineFastGpu,
    string[] Warnings);
