using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace WelleZo.Tests;

/// <summary>
/// A pipe client of the test's own plays the paired browser extension against the transport and
/// the protocol, joined as the window joins them.
/// </summary>
public class ExtensionBridgeTests
{
    /// <summary>
    /// The key is 32 random bytes in unpadded base64url, the alphabet that Decode below turns back.
    /// </summary>
    static readonly BrowserExtensionPairing Pairing = new(Guid.NewGuid().ToString(),
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
        "firefox", "Test profile", DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), 2);

    [Fact]
    public async Task APairedExtensionFindsAndFillsTheLoginOfItsOriginAndOthersAreRefused()
    {
        var session = PassaryCoreBridge.CreateEmptySession("bridge password", null).Summary!;
        var settings = PassaryCoreBridge.VaultSettings(session.SessionId).Settings!;
        settings["extensionPairings"] = new JsonArray(new JsonObject
        {
            ["id"] = Pairing.Id, ["key"] = Pairing.Key, ["browser"] = Pairing.Browser,
            ["label"] = Pairing.Label, ["createdAt"] = Pairing.CreatedAt, ["protocolVersion"] = 2
        });
        Assert.True(PassaryCoreBridge.UpdateVaultSettings(session.SessionId, settings).Ok);
        var login = PassaryCoreBridge.AddItem(session.SessionId, new ItemEditInput(null, "Example", "login", "alice", "s3cret-Password!",
            "https://example.com", "exact-host", [], [], [], null, [], null, false, null, [], false, null, null, [], null, null, null));
        Assert.True(login.Ok, login.Error);
        var itemId = PassaryCoreBridge.ItemSummaries(session.SessionId).Items!.Single().Id;

        // The protocol reads this variable through its closure, so setting it to null later makes
        // the vault look locked without ending the session.
        ulong? unlocked = session.SessionId;
        var protocol = new NativeExtensionBridgeProtocol(() => new(unlocked, session.VaultId, "test.passary"));
        var pipeName = "welle-" + Guid.NewGuid().ToString("N");
        // Bounds the whole test if the pipe server never answers.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var server = NativeExtensionBridgeTransport.RunAsync(pipeName,
            (request, _) => Task.FromResult(protocol.Handle(request).Response), stop.Token);

        // The login's exact-host rule for example.com should match a page on that host with a
        // path.
        var lookup = await SecureAsync(pipeName, Pairing, "PASSARY_EXTENSION_LOOKUP_REQUEST", new() { ["url"] = "https://example.com/login" });
        var match = Assert.Single(lookup["matches"]!.AsArray())!;
        Assert.Equal(itemId, match["itemId"]!.GetValue<string>());
        var fill = await SecureAsync(pipeName, Pairing, "PASSARY_EXTENSION_FILL_REQUEST", new()
        {
            ["itemId"] = itemId,
            ["requestedFields"] = new JsonObject { ["username"] = true, ["password"] = true }
        });
        Assert.Equal("s3cret-Password!", fill["payload"]!["password"]!.GetValue<string>());

        // Same key under an unknown id: the test expects the pairing to be refused.
        var stranger = Pairing with { Id = Guid.NewGuid().ToString() };
        Assert.Equal("authentication-failed", (await RawAsync(pipeName, Sealed(stranger, "PASSARY_EXTENSION_LOOKUP_REQUEST", new())))["error"]!.GetValue<string>());
        var tampered = Sealed(Pairing, "PASSARY_EXTENSION_LOOKUP_REQUEST", new());
        // The timestamp is changed after sealing; the test expects that change to fail
        // authentication.
        tampered["timestamp"] = tampered["timestamp"]!.GetValue<long>() + 1;
        Assert.Equal("authentication-failed", (await RawAsync(pipeName, tampered))["error"]!.GetValue<string>());
        unlocked = null;
        Assert.Equal("vault-locked", (await RawAsync(pipeName, Sealed(Pairing, "PASSARY_EXTENSION_LOOKUP_REQUEST", new())))["error"]!.GetValue<string>());

        // Awaiting the server after cancelling lets any fault in the transport fail the test.
        stop.Cancel();
        await server;
        PassaryCoreBridge.LockSession(session.SessionId);
    }

    static JsonObject Sealed(BrowserExtensionPairing pairing, string type, JsonObject values)
    {
        var requestId = Guid.NewGuid().ToString("N");
        values["source"] = NativeExtensionBridgeProtocol.MessageSource;
        values["protocolVersion"] = NativeExtensionBridgeProtocol.ProtocolVersion;
        values["type"] = type;
        values["requestId"] = requestId;
        // The origin matches the stored login, so a successful lookup returns it.
        values["origin"] = "https://example.com";
        values["hostname"] = "example.com";
        return NativeExtensionSecureBridge.Seal(pairing, "request", "PASSARY_EXTENSION_SECURE_REQUEST", requestId,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), System.Text.Encoding.UTF8.GetBytes(values.ToJsonString()));
    }

    static async Task<JsonObject> SecureAsync(string pipeName, BrowserExtensionPairing pairing, string type, JsonObject values)
    {
        var response = await RawAsync(pipeName, Sealed(pairing, type, values));
        var plain = NativeExtensionSecureBridge.Open(pairing, "response", response,
            Decode(response["nonce"]!.GetValue<string>()), Decode(response["ciphertext"]!.GetValue<string>()));
        return JsonNode.Parse(plain)!.AsObject();
    }

    static async Task<JsonObject> RawAsync(string pipeName, JsonObject message)
    {
        await using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await client.ConnectAsync(10_000);
        await NativeExtensionBridgeTransport.WriteMessageAsync(client, message, default);
        return (await NativeExtensionBridgeTransport.ReadMessageAsync(client, default))!.AsObject();
    }

    /// <summary>
    /// Base64url without padding back to standard Base64; 43 characters are padded to 44.
    /// </summary>
    static byte[] Decode(string value) =>
        Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/').PadRight((value.Length + 3) / 4 * 4, '='));
}
