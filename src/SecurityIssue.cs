/*
 * Record for one vault item's security findings, carrying finding type codes, per-type detail text
 * and item metadata, plus computed strings for display. TypesText and DetailsText both turn each
 * code into a readable label, and unknown codes pass through unchanged.
 */
using System.Collections.Generic;
using System.Linq;
namespace WelleZo
{
    internal sealed record SecurityIssue(
        string ItemId, string ItemName, string ItemType,
        string[] Types, IReadOnlyDictionary<string, string> Details,
        string[] Actions, string Url, string Folder,
        string[] Tags, string LastUpdated)
    {
        /// <summary>
        /// Repeats the mapping in Label, so a new code must be added to both switches for the texts
        /// to agree; ["weak","reused"] gives "Weak password · Reused password".
        /// </summary>
        public string TypesText => string.Join(" · ", Types.Select(type => type switch
        {
            "compromised-password" => "Compromised password",
            "compromised-domain" => "Compromised domain",
            "weak" => "Weak password",
            "reused" => "Reused password",
            "password-history-reuse" => "Password history reuse",
            "insecure-url" => "Insecure URL",
            "missing-totp" => "TOTP available",
            "passkey-available" => "Passkey available",
            "expired" => "Expired",
            "expiring-soon" => "Expiring soon",
            "exact-duplicate" => "Exact duplicate",
            "fragmented-account" => "Fragmented account",
            "stale" => "Stale account",
            _ => type
        }));
        /// <summary>
        /// Hyphens in ItemType become spaces, so "secure-note" with a blank URL gives "secure
        /// note"; a null, empty or whitespace URL is left out.
        /// </summary>
        public string ItemMetaText => string.IsNullOrWhiteSpace(Url)
            ? ItemType.Replace('-', ' ')
            : ItemType.Replace('-', ' ') + " · " + Url;
        /// <summary>
        /// One line per type in Types order; a detail is appended only when Details has that type
        /// as a key, so {"weak": "8 characters"} gives "Weak password: 8 characters".
        /// </summary>
        public string DetailsText => string.Join("\n",
            Types.Select(type => Details.TryGetValue(type, out var detail)
                ? Label(type) + ": " + detail
                : Label(type)));
        /// <summary>
        /// Codes without a matching case are returned unchanged as their own label.
        /// </summary>
        internal static string Label(string type) => type switch
        {
            "compromised-password" => "Compromised password",
            "compromised-domain" => "Compromised domain",
            "weak" => "Weak password",
            "reused" => "Reused password",
            "password-history-reuse" => "Password history reuse",
            "insecure-url" => "Insecure URL",
            "missing-totp" => "TOTP available",
            "passkey-available" => "Passkey available",
            "expired" => "Expired",
            "expiring-soon" => "Expiring soon",
            "exact-duplicate" => "Exact duplicate",
            "fragmented-account" => "Fragmented account",
            "stale" => "Stale account",
            _ => type
        };
    }
}
