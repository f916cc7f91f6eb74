namespace WelleZo;

/// <summary>Text the Security Action Hub shows about its health score.</summary>
internal static class SecuritySummaryPresentation
{
    /// <summary>Shown by the health-score help dialog.</summary>
    public const string LocalScoreExplanation =
        "The health score is calculated on this device from your unlocked vault. Nothing is sent anywhere to compute it.\n\n" +
        "Open security actions lower the score. Each is ranked critical, warning or informational, and falls into one of four groups: compromise signals (breached passwords or sites), password risks (weak, reused, or reused from password history), account hardening (missing two-step codes, available passkeys), and cleanup and lifecycle (insecure URLs, expired or expiring items, duplicates, fragmented accounts and stale entries).\n\n" +
        "Breached-password signals appear only after you run the optional breach check in Settings, which sends just the first five characters of each password's SHA-1 hash. Fixing an item raises the score the next time the vault is analysed.";
}
