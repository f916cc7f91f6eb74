/*
 * Checks that the bridge's Version call reaches the native core and returns its protocol 1 string.
 */
namespace WelleZo.Tests;

public class NativeCoreTests
{
    [Fact]
    public void VersionIsAnsweredByTheNativeCore()
    {
        Assert.StartsWith("protocol 1 · V3 · ", PassaryCoreBridge.Version());
    }
}
