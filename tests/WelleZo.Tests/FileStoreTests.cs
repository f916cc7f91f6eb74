namespace WelleZo.Tests;

public sealed class FileStoreTests : IDisposable
{
    readonly DirectoryInfo folder = Directory.CreateTempSubdirectory("wellezo-files-");

    public void Dispose() => folder.Delete(recursive: true);

    string PathOf(string name) => Path.Combine(folder.FullName, name);

    [Fact]
    public async Task TheReaderRefusesAFilePastItsCapAndReadsOneAtTheCap()
    {
        var path = PathOf("capped.bin");
        File.WriteAllBytes(path, new byte[10]);

        // A file exactly at the cap is read; one byte under its length is refused.
        Assert.Equal(10, (await BoundedFileReader.ReadAsync(path, maximumBytes: 10)).Length);
        await Assert.ThrowsAsync<IOException>(() => BoundedFileReader.ReadAsync(path, maximumBytes: 9));
    }

    [Fact]
    public async Task AnExportReplacesTheDestinationAndLeavesNoTemporaryFile()
    {
        var target = PathOf("export.bin");
        // The old content is longer than the three new bytes, so a leftover tail would show if the
        // file were written in place.
        File.WriteAllText(target, "older content that is longer");

        // The open vault may not be the destination, whatever the case of its path.
        Assert.Throws<IOException>(() => AtomicFileExport.RejectProtectedDestination(target, null, target.ToUpperInvariant()));
        AtomicFileExport.RejectProtectedDestination(target, null, PathOf("vault.passaryvault"));
        await AtomicFileExport.WriteAsync(target, [1, 2, 3]);

        Assert.Equal([1, 2, 3], File.ReadAllBytes(target));
        // Only the destination is left in the folder, with no temporary file beside it.
        Assert.Equal([target], Directory.GetFiles(folder.FullName));
    }

    [Fact]
    public async Task AVaultChangedOnDiskByAnotherWriterIsNotOverwritten()
    {
        var path = PathOf("vault.passaryvault");
        // A missing file gives no fingerprint.
        Assert.Null(await VaultFilePersistence.ReadFingerprintAsync(path));
        var saved = await VaultFilePersistence.WriteAsync(path, "{\"revision\":1}", null);
        Assert.Equal(saved, await VaultFilePersistence.ReadFingerprintAsync(path));

        File.WriteAllText(path, "{\"revision\":2}");
        Assert.NotEqual(saved, await VaultFilePersistence.ReadFingerprintAsync(path));
        // The saved fingerprint no longer matches the file, so the write is refused and revision 2
        // stays.
        await Assert.ThrowsAsync<VaultFileChangedException>(() => VaultFilePersistence.WriteAsync(path, "{\"revision\":3}", saved));
        Assert.Equal("{\"revision\":2}", File.ReadAllText(path));
    }
}
