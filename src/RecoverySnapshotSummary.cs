/*
 * Immutable record describing one recovery snapshot, with computed strings for displaying its
 * creation time, reason, size and verification state.
 */
using System;
namespace WelleZo
{
    internal sealed record RecoverySnapshotSummary(
        string Path, string Name, DateTimeOffset CreatedAt,
        long ByteSize, bool Verified, string Reason = "automatic")
    {
        public string CreatedDisplay =>
            $"{CreatedAt.LocalDateTime:g} · {ReasonDisplay}";
        /// <summary>
        /// Any reason other than "manual" or "pre-restore", including the default "automatic",
        /// displays as automatic snapshot.
        /// </summary>
        public string ReasonDisplay => Reason switch
        {
            "manual" => "manual snapshot",
            "pre-restore" => "pre-restore snapshot",
            _ => "automatic snapshot"
        };
        /// <summary>
        /// Thresholds are binary, so 1572864 bytes shows 1.5 MiB, 2048 shows 2.0 KiB and 1023 shows
        /// 1023 bytes.
        /// </summary>
        public string SizeDisplay => ByteSize switch
        {
            >= 1024L * 1024L => $"{ByteSize / 1024.0 / 1024.0:F1} MiB",
            >= 1024L => $"{ByteSize / 1024.0:F1} KiB",
            _ => $"{ByteSize} bytes"
        };
        public string VerificationDisplay => Verified ? "verified" : "unverified";
    }
}
