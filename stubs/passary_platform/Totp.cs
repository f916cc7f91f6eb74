// Stand-in for passary_platform's one-time codes (see Exports.cs): RFC 6238 TOTP from an item's
// stored secret.
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace PassaryPlatform;

/// <summary>
/// totp.generate. The code is computed for the current time from the item's TOTP entry: the one
/// whose id is totpId, or the primary one. The secret is Base32 (spaces, hyphens and padding are
/// ignored); the algorithm is SHA1, SHA256 or SHA512; digits and period default to 6 and 30.
/// </summary>
static class Totp
{
    [ModuleInitializer]
    internal static void Register()
    {
        Engine.Operations["totp.generate"] = payload =>
        {
            var item = Engine.ItemById(Engine.Session(payload), Engine.RequiredString(payload, "itemId"));
            var totpId = Engine.OptionalString(payload, "totpId");
            var entries = Engine.ObjectsIn(item, "totps").ToArray() is { Length: > 0 } list ? list
                : item["totp"] is JsonObject single ? [single] : [];
            var totp = (totpId is null ? entries.FirstOrDefault() : entries.FirstOrDefault(entry => StoredItems.Text(entry, "id") == totpId))
                ?? throw new EngineException("The item has no such one-time code.");
            return new JsonObject { ["code"] = Code(totp, DateTimeOffset.UtcNow.ToUnixTimeSeconds()) };
        };
    }

    static string Code(JsonObject totp, long unixSeconds)
    {
        var digits = totp["digits"]?.GetValue<int>() ?? 6;
        var period = totp["period"]?.GetValue<int>() ?? 30;
        if (digits is < 6 or > 10 || period < 1) throw new EngineException("The one-time code settings are invalid.");
        var counter = new byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(counter, unixSeconds / period);
        var secret = Base32(StoredItems.Text(totp, "secret") ?? "");
        var hash = (StoredItems.Text(totp, "algorithm") ?? "SHA1").ToUpperInvariant() switch
        {
            "SHA1" => HMACSHA1.HashData(secret, counter),
            "SHA256" => HMACSHA256.HashData(secret, counter),
            "SHA512" => HMACSHA512.HashData(secret, counter),
            _ => throw new EngineException("The one-time code algorithm is not supported.")
        };
        var offset = hash[^1] & 0x0f;
        var value = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (value % (long)Math.Pow(10, digits)).ToString().PadLeft(digits, '0');
    }

    static byte[] Base32(string text)
    {
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var character in text.ToUpperInvariant().Where(character => character is not (' ' or '-' or '=')))
        {
            var value = character switch
            {
                >= 'A' and <= 'Z' => character - 'A',
                >= '2' and <= '7' => character - '2' + 26,
                _ => throw new EngineException("The one-time code secret is not Base32.")
            };
            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits < 8) continue;
            bits -= 8;
            bytes.Add((byte)(buffer >> bits));
            buffer &= (1 << bits) - 1;
        }
        return bytes.Count > 0 ? bytes.ToArray() : throw new EngineException("The one-time code secret is empty.");
    }
}
