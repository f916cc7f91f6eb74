/*
 * The four tests differ only in how the transport and its server are built. TwoGenerations and
 * AssertConditionalRoundTrip are shared, so every backend must meet the same version rules. The
 * folder transport works on disk alone. WebDAV and S3 clients get the server's pinned Handler, and
 * the relay client talks plain HTTP.
 */
namespace WelleZo.Tests;

/// <summary>
/// Each sync transport, built as the window's CreateSyncTransport builds it, against its server on
/// 127.0.0.1: a missing object, a created vault written and read back with its version, and a
/// write on a stale version refused.
/// </summary>
public class SyncTransportTests
{
    [Fact]
    public async Task TheSelectedFolderKeepsTheVaultAndRefusesAStaleVersion()
    {
        // One temporary root holds both the store's state and the shared folder; the finally block
        // deletes it even when an assertion fails.
        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sync-folder-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            var (vaultId, first, second) = TwoGenerations();
            var store = new WindowsSyncFileStore(Path.Combine(root, "state"));
            // The folder is saved under the kind folder and read back, so the transport gets the
            // path the store kept.
            await store.SaveFolderAsync(vaultId, "folder", Directory.CreateDirectory(Path.Combine(root, "shared")).FullName);
            using var transport = new SelectedFolderWindowsSyncTransport(store.GetFolder(vaultId, "folder")!.FolderPath, vaultId);
            await AssertConditionalRoundTrip(transport, first, second);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task WebDavKeepsTheVaultAndRefusesAStaleVersion()
    {
        using var server = SyncServer.StartWebDav("sync-user", "sync-password");
        var (vaultId, first, second) = TwoGenerations();
        // The object URL is the share URL plus a file name, with the credentials StartWebDav wrote
        // for its one user.
        using var transport = new WebDavWindowsSyncTransport(vaultId, server.Url + "vault.passary", "sync-user", "sync-password", server.Handler());
        await AssertConditionalRoundTrip(transport, first, second);
    }

    [Fact]
    public async Task S3KeepsTheVaultAndRefusesAStaleVersion()
    {
        using var server = SyncServer.StartS3("vaults");
        var (vaultId, first, second) = TwoGenerations();
        // The bucket matches the one StartS3 created, and the object sits under a key within it.
        using var transport = new S3WindowsSyncTransport(vaultId, server.Url, "us-east-1", "vaults", "team/vault.passary", "test-access-key", "test-secret-key", null, server.Handler());
        await AssertConditionalRoundTrip(transport, first, second);
    }

    [Fact]
    public async Task TheSelfHostedRelayKeepsTheVaultAndRefusesAStaleVersion()
    {
        using var server = SyncServer.StartRelay();
        var (vaultId, first, second) = TwoGenerations();
        // The relay is addressed by the namespace id and capability that CreateGrant returns; the
        // relay server needs no other setup.
        var (namespaceId, capability) = RelayWindowsSyncTransport.CreateGrant();
        using var transport = new RelayWindowsSyncTransport(vaultId, "self-hosted-relay", server.Url, namespaceId, capability);
        await AssertConditionalRoundTrip(transport, first, second);
    }

    /// <summary>Two exports of one vault made by the native core: the same id, other bytes.</summary>
    static (string VaultId, string First, string Second) TwoGenerations()
    {
        var created = PassaryCoreBridge.CreateEmptySession("pw", null);
        Assert.True(created.Ok, created.Error);
        var id = created.Summary!.SessionId;
        // ExportVault is called twice on an unchanged session; the round trip relies on the two
        // results differing.
        return (created.Summary.VaultId, PassaryCoreBridge.ExportVault(id).VaultJson!, PassaryCoreBridge.ExportVault(id).VaultJson!);
    }

    static async Task AssertConditionalRoundTrip(IWindowsSyncTransport transport, string first, string second)
    {
        // A location never written must read as not present.
        Assert.False((await transport.ReadAsync()).Present);
        // A null expected version means create; the Version it returns must equal what the next
        // read reports.
        var written = await transport.WriteAsync(first, null!);
        var read = (await transport.ReadAsync()).Object!;
        Assert.Equal(first, read.EncryptedVault);
        Assert.Equal(written.Version, read.Version);

        // Writing with the version just read succeeds and must produce a new version.
        var replaced = await transport.WriteAsync(second, read.Version);
        Assert.NotEqual(read.Version, replaced.Version);
        // read.Version is now stale, so this write is refused, and the final read shows second is
        // still stored.
        await Assert.ThrowsAsync<SyncPreconditionException>(() => transport.WriteAsync(first, read.Version));
        Assert.Equal(second, (await transport.ReadAsync()).Object!.EncryptedVault);
    }
}
