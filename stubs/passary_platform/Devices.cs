// Stand-in for passary_platform's device unlock and device enrollment (see Exports.cs): the vault
// key wrapped with AES-GCM for this device, and signed requests from new devices approved into
// device grants that the vault file carries.
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static PassaryPlatform.StoredItems;

namespace PassaryPlatform;

/// <summary>
/// deviceUnlock.* and deviceEnrollment.*. This device's identity (an id, a random secret, a P-256
/// key agreement key and a P-256 signing key) lives in memory for the life of the process.
///
/// Device unlock: enroll wraps the session's vault key with the device secret; the enrollment
/// (vault id, device id, nonce, wrapped key) is what the window keeps OS-protected. The vault is
/// not changed, so the enrollment opens the file saved just before it, and every later save, the
/// vault key staying through credential changes.
///
/// Enrollment: a new device's request names the vault and carries its public keys, signed, with a
/// 15-minute expiry. An unlocked copy of the vault reviews it (signature, vault, expiry) and
/// approves it: the vault key is wrapped with a key agreed between a fresh ephemeral key and the
/// requester's, into a grant in the vault content ("deviceGrants", mirrored in the file's manifest
/// so it can be read before decrypting). The requester then unlocks the synced file with its own
/// agreement key. Revoking a grant drops its wrapped key. Both unlocks refuse a vault whose
/// authenticated content says this device's grant was revoked.
/// </summary>
public static partial class Engine
{
    static class ThisDevice
    {
        public static readonly string Id = Base64Url(RandomNumberGenerator.GetBytes(16));
        public static readonly byte[] Secret = RandomNumberGenerator.GetBytes(32);
        public static readonly ECDiffieHellman Agreement = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        public static readonly ECDsa Signing = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    }

    [ModuleInitializer]
    internal static void RegisterDevices()
    {
        Operations["deviceUnlock.enroll"] = payload =>
        {
            var session = Session(payload);
            var enrollment = WrapKey(ThisDevice.Secret, session.Key, session.VaultId, ThisDevice.Id);
            enrollment["vaultId"] = session.VaultId;
            enrollment["deviceId"] = ThisDevice.Id;
            return new JsonObject
            {
                ["vaultId"] = session.VaultId,
                ["deviceId"] = ThisDevice.Id,
                ["enrollmentBase64"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(enrollment.ToJsonString()))
            };
        };
        Operations["deviceUnlock.unlock"] = DeviceUnlock;
        Operations["deviceEnrollment.request"] = RequestEnrollment;
        Operations["deviceEnrollment.review"] = payload =>
        {
            var request = VerifiedRequest(Session(payload), RequiredString(payload, "code"));
            return new JsonObject { ["fingerprint"] = Fingerprint(request), ["request"] = RequestSummary(request) };
        };
        Operations["deviceEnrollment.approve"] = ApproveEnrollment;
        Operations["deviceEnrollment.list"] = payload => new JsonObject
        {
            ["currentDeviceId"] = ThisDevice.Id,
            ["devices"] = new JsonArray(ObjectsIn(Session(payload).Content, "deviceGrants")
                .Select(grant => (JsonNode)new JsonObject
                {
                    ["deviceId"] = Text(grant, "deviceId"),
                    ["status"] = Text(grant, "status"),
                    ["createdAt"] = Text(grant, "createdAt"),
                    ["revokedAt"] = Text(grant, "revokedAt")
                }).ToArray())
        };
        Operations["deviceEnrollment.revoke"] = RevokeGrant;
        Operations["deviceEnrollment.unlock"] = payload =>
        {
            var envelope = ParseEnvelope(RequiredString(payload, "vaultJson"));
            var grant = ObjectsIn((JsonObject)envelope["manifest"]!, "deviceGrants")
                .FirstOrDefault(value => Text(value, "deviceId") == ThisDevice.Id && Text(value, "status") == "active")
                ?? throw new EngineException("This device has no active grant in this vault. Request access and bring back the approved vault.");
            using var ephemeral = ECDiffieHellman.Create();
            ephemeral.ImportSubjectPublicKeyInfo(Convert.FromBase64String(RequiredString(grant, "ephemeralKey")), out _);
            var wrappingKey = ThisDevice.Agreement.DeriveKeyFromHash(ephemeral.PublicKey, HashAlgorithmName.SHA256);
            var key = UnwrapKey(wrappingKey, grant, VaultIdOf(envelope), ThisDevice.Id, "This device's grant cannot be opened.");
            return Opened(GrantedDecrypt(envelope, key, "This device's grant no longer opens this vault."), payload);
        };
    }

    static string VaultIdOf(JsonObject envelope) => envelope["header"]!["vaultId"]!.GetValue<string>();

    static JsonNode DeviceUnlock(JsonObject payload)
    {
        var envelope = ParseEnvelope(RequiredString(payload, "vaultJson"));
        JsonObject enrollment;
        try
        {
            enrollment = JsonNode.Parse(Convert.FromBase64String(RequiredString(payload, "enrollmentBase64"))) as JsonObject
                ?? throw new EngineException("The device-unlock enrollment is invalid.");
        }
        catch (Exception error) when (error is FormatException or JsonException)
        {
            throw new EngineException("The device-unlock enrollment is invalid.");
        }
        if (Text(enrollment, "vaultId") != VaultIdOf(envelope))
            throw new EngineException("The device-unlock enrollment belongs to another vault.");
        if (Text(enrollment, "deviceId") != ThisDevice.Id)
            throw new EngineException("The device-unlock enrollment belongs to another device.");
        var key = UnwrapKey(ThisDevice.Secret, enrollment, VaultIdOf(envelope), ThisDevice.Id, "The device-unlock enrollment is invalid.");
        return Opened(GrantedDecrypt(envelope, key,
            "The device-unlock enrollment no longer opens this vault. Unlock with the master password and enable device unlock again."), payload);
    }

    /// <summary>The status of this device's grant in a vault's content ("active" or "revoked"), null without one.</summary>
    static string? GrantStatus(JsonObject content) =>
        ObjectsIn(content, "deviceGrants")
            .FirstOrDefault(grant => Text(grant, "deviceId") == ThisDevice.Id) is { } grant ? Text(grant, "status") : null;

    static VaultSession GrantedDecrypt(JsonObject envelope, byte[] key, string refusal)
    {
        var unlocked = Decrypt(envelope, key, refusal);
        if (GrantStatus(unlocked.Content) == "revoked")
            throw new EngineException("This device's grant was revoked. Unlock with the master password.");
        return unlocked;
    }

    /// <summary>The key sealed with AES-GCM, bound to the vault and device ids: { nonce, wrappedKey }.</summary>
    static JsonObject WrapKey(byte[] wrappingKey, byte[] key, string vaultId, string deviceId)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var wrapped = new byte[key.Length + 16];
        using (var aes = new AesGcm(wrappingKey, 16))
            aes.Encrypt(nonce, key, wrapped.AsSpan(0, key.Length), wrapped.AsSpan(key.Length), Encoding.UTF8.GetBytes(vaultId + "/" + deviceId));
        return new JsonObject { ["nonce"] = Convert.ToBase64String(nonce), ["wrappedKey"] = Convert.ToBase64String(wrapped) };
    }

    static byte[] UnwrapKey(byte[] wrappingKey, JsonObject wrap, string vaultId, string deviceId, string refusal)
    {
        try
        {
            var wrapped = Convert.FromBase64String(RequiredString(wrap, "wrappedKey"));
            var key = new byte[wrapped.Length - 16];
            using var aes = new AesGcm(wrappingKey, 16);
            aes.Decrypt(Convert.FromBase64String(RequiredString(wrap, "nonce")), wrapped.AsSpan(0, key.Length),
                wrapped.AsSpan(key.Length), key, Encoding.UTF8.GetBytes(vaultId + "/" + deviceId));
            return key;
        }
        catch (Exception error) when (error is CryptographicException or FormatException or ArgumentException or OverflowException)
        {
            throw new EngineException(refusal);
        }
    }

    static JsonNode RequestEnrollment(JsonObject payload)
    {
        var envelope = ParseEnvelope(RequiredString(payload, "vaultJson"));
        var now = DateTimeOffset.UtcNow;
        var request = new JsonObject
        {
            ["vaultId"] = VaultIdOf(envelope),
            ["deviceId"] = ThisDevice.Id,
            ["requestedAt"] = now.ToString("O"),
            ["expiresAt"] = now.AddMinutes(15).ToString("O"),
            ["agreementKey"] = Convert.ToBase64String(ThisDevice.Agreement.ExportSubjectPublicKeyInfo()),
            ["signingKey"] = Convert.ToBase64String(ThisDevice.Signing.ExportSubjectPublicKeyInfo())
        };
        var signature = ThisDevice.Signing.SignData(Encoding.UTF8.GetBytes(request.ToJsonString()), HashAlgorithmName.SHA256);
        var code = new JsonObject { ["request"] = request, ["signature"] = Convert.ToBase64String(signature) };
        return new JsonObject
        {
            ["code"] = Base64Url(Encoding.UTF8.GetBytes(code.ToJsonString())),
            ["fingerprint"] = Fingerprint(request),
            ["request"] = RequestSummary(request)
        };
    }

    static JsonObject RequestSummary(JsonObject request) => new()
    {
        ["deviceId"] = Text(request, "deviceId"),
        ["requestedAt"] = Text(request, "requestedAt"),
        ["expiresAt"] = Text(request, "expiresAt")
    };

    /// <summary>What both devices show to compare: the first 16 bytes of the SHA-256 of the request's public keys.</summary>
    static string Fingerprint(JsonObject request)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(RequiredString(request, "agreementKey") + RequiredString(request, "signingKey")));
        return string.Join(' ', Convert.ToHexString(hash, 0, 16).Chunk(4).Select(group => new string(group)));
    }

    static JsonObject VerifiedRequest(VaultSession session, string code)
    {
        JsonObject? document;
        try
        {
            var text = code.Replace('-', '+').Replace('_', '/');
            document = JsonNode.Parse(Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='))) as JsonObject;
        }
        catch (Exception error) when (error is FormatException or JsonException)
        {
            document = null;
        }
        if (document?["request"] is not JsonObject request || Text(document, "signature") is not { } signature)
            throw new EngineException("The device enrollment request is invalid.");
        using var signing = ECDsa.Create();
        signing.ImportSubjectPublicKeyInfo(Convert.FromBase64String(RequiredString(request, "signingKey")), out _);
        if (!signing.VerifyData(Encoding.UTF8.GetBytes(request.ToJsonString()), Convert.FromBase64String(signature), HashAlgorithmName.SHA256))
            throw new EngineException("The device enrollment request's signature is invalid.");
        if (Text(request, "vaultId") != session.VaultId)
            throw new EngineException("The device enrollment request is for another vault.");
        if (!DateTimeOffset.TryParse(Text(request, "expiresAt"), out var expiresAt) || expiresAt < DateTimeOffset.UtcNow)
            throw new EngineException("The device enrollment request has expired.");
        return request;
    }

    static JsonNode ApproveEnrollment(JsonObject payload)
    {
        var session = Session(payload);
        var request = VerifiedRequest(session, RequiredString(payload, "code"));
        var deviceId = RequiredString(request, "deviceId");
        using var requester = ECDiffieHellman.Create();
        requester.ImportSubjectPublicKeyInfo(Convert.FromBase64String(RequiredString(request, "agreementKey")), out _);
        using var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var grant = WrapKey(ephemeral.DeriveKeyFromHash(requester.PublicKey, HashAlgorithmName.SHA256), session.Key, session.VaultId, deviceId);
        grant["deviceId"] = deviceId;
        grant["status"] = "active";
        grant["createdAt"] = Now();
        grant["revokedAt"] = null;
        grant["ephemeralKey"] = Convert.ToBase64String(ephemeral.ExportSubjectPublicKeyInfo());
        var grants = session.Array("deviceGrants");
        if (grants.OfType<JsonObject>().FirstOrDefault(value => Text(value, "deviceId") == deviceId) is { } previous)
            grants.Remove(previous);
        grants.Add((JsonNode)grant);
        return TouchedSummary(session);
    }

    static JsonNode RevokeGrant(JsonObject payload)
    {
        var session = Session(payload);
        var deviceId = RequiredString(payload, "deviceId");
        var grant = ObjectsIn(session.Content, "deviceGrants")
            .FirstOrDefault(value => Text(value, "deviceId") == deviceId && Text(value, "status") == "active")
            ?? throw new EngineException("The device has no active grant.");
        grant["status"] = "revoked";
        grant["revokedAt"] = Now();
        foreach (var name in new[] { "ephemeralKey", "nonce", "wrappedKey" }) grant.Remove(name);
        return TouchedSummary(session);
    }
}
