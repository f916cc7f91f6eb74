/*
 * Exercises the shortcut map from command name to ShortcutChord. Defaults builds it, TryAssign
 * changes it, Serialize and Parse write and read it, and Resolve looks up a key code with its
 * modifier flags. The first test round-trips one assignment and checks how a version 1 document is
 * upgraded. The second checks that refused assignments leave the map unchanged and that Resolve
 * needs every modifier flag to match.
 */
using System.Text.Json;

namespace WelleZo.Tests;

public class KeyboardShortcutsTests
{
    [Fact]
    public void SavedBindingsReadBackAndAVersionOneFileGetsTheNewCommands()
    {
        var bindings = KeyboardShortcuts.Defaults();
        // Alt with 0x52 is expected to be free in the defaults; when TryAssign refuses, it returns
        // false and gives a message through the out parameter.
        Assert.True(KeyboardShortcuts.TryAssign(bindings, "recent", new ShortcutChord(0x52, Alt: true), out _));
        var parsed = KeyboardShortcuts.Parse(KeyboardShortcuts.Serialize(bindings));
        Assert.Equal(new ShortcutChord(0x52, Alt: true), parsed["recent"]);

        // Version 1 had no copy commands; Ctrl+Shift+P was free to take there.
        var previous = KeyboardShortcuts.Defaults();
        previous.Remove("copy-username");
        previous.Remove("copy-password");
        previous["recovery"] = new ShortcutChord(80, Control: true, Shift: true);
        // The anonymous object serialises with Version and Bindings properties, so Parse must
        // treat it as the old layout. The two commands version 1 lacked are added: copy-username
        // gets Control+Shift with 85, and copy-password is left unbound (null), since recovery
        // holds Ctrl+Shift+P in this file.
        var upgraded = KeyboardShortcuts.Parse(JsonSerializer.Serialize(new { Version = 1, Bindings = previous }));
        Assert.Equal(new ShortcutChord(85, Control: true, Shift: true), upgraded["copy-username"]);
        Assert.Null(upgraded["copy-password"]);
    }

    [Fact]
    public void ReservedOrClashingChordsAreRefused()
    {
        var bindings = KeyboardShortcuts.Defaults();
        // Control with 0x56 is refused as reserved; only the word reserved in the message is
        // checked.
        Assert.False(KeyboardShortcuts.TryAssign(bindings, "search", new ShortcutChord(0x56, Control: true), out var reserved));
        Assert.Contains("reserved", reserved);
        // Control+83 already belongs to save in the defaults (Resolve below returns save), so
        // giving it to search too is refused as a clash.
        Assert.False(KeyboardShortcuts.TryAssign(bindings, "search", new ShortcutChord(83, Control: true), out var clash));
        Assert.Contains("assigned to both", clash);
        // Both refusals leave search on its default chord, Control with 70.
        Assert.Equal(new ShortcutChord(70, Control: true), bindings["search"]);
        Assert.Equal("save", KeyboardShortcuts.Resolve(bindings, 83, control: true, alt: false, shift: false));
        // The same chord with windowsKey also set resolves to null, so every modifier flag must
        // match.
        Assert.Null(KeyboardShortcuts.Resolve(bindings, 83, control: true, alt: false, shift: false, windowsKey: true));
    }
}
