/*
 * Immutable record bundling a health score, a status and issue counts.
 */
using System.Collections.Generic;

namespace WelleZo;

/// <summary>
/// IssueCounts is a read-only dictionary from string keys to counts.
/// </summary>
internal sealed record SecurityMetrics(
    int HealthScore,
    string Status,
    int CriticalCount,
    int WarningCount,
    int InfoCount,
    int CompromisedCount,
    int HardeningCount,
    int CleanupCount,
    int WeakCount,
    int ReusedCount,
    int PasswordHistoryReuseCount,
    int TotalIssues,
    IReadOnlyDictionary<string, int> IssueCounts);
