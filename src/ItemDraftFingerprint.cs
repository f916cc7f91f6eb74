/*
 * Produces a SHA-256 hex fingerprint of an item edit draft, so drafts with equal content give
 * equal strings. The record is serialized with its three editor lists set to null. Those lists are
 * added beside it as projections of chosen fields, so only those fields affect the hash.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace WelleZo;

internal static class ItemDraftFingerprint
{
    internal static string Compute(ItemEditInput input)
    {
        var canonical = input with
        {
            Urls = null,
            TotpConfigs = null,
            CustomFields = null
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(
            new
            {
                Item = canonical,
                Urls = input.Urls?.Select(value => new
                {
                    value.Id,
                    value.Url,
                    value.MatchMode,
                    value.AdvancedMatchType,
                    value.AdvancedPattern
                }),
                TotpConfigs = input.TotpConfigs?.Select(value => new
                {
                    value.Id,
                    value.Secret,
                    value.Issuer,
                    value.AccountName,
                    value.Label,
                    value.Algorithm,
                    value.Digits,
                    value.Period
                }),
                CustomFields = input.CustomFields?.Select(value => new
                {
                    value.Id,
                    value.Label,
                    value.Value,
                    value.Type,
                    value.AutofillName
                })
            });
        // The JSON buffer holds passwords and TOTP secrets in plain form, so it is wiped in
        // finally even when hashing throws.
        try
        {
            return Convert.ToHexString(SHA256.HashData(bytes));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
}
