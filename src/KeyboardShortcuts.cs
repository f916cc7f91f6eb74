/*
 * Holds the catalogue of shortcut commands and their default chords. It checks user bindings,
 * stores them as versioned JSON and maps key presses back to command ids. Bindings are
 * dictionaries keyed by command id, and a null chord means the command is unbound. Serialize and
 * Parse both run Validate, so only complete, conflict-free sets cross the storage boundary.
 * TryAssign checks a copy before it changes the caller's dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace WelleZo;

internal sealed record ShortcutChord(int Key, bool Control = false, bool Alt = false, bool Shift = false)
{
    /// <summary>
    /// Non-null parts are joined in the fixed order Ctrl, Alt, Shift, key, so key 80 with Control
    /// and Shift displays as "Ctrl+Shift+P".
    /// </summary>
    public string Display => string.Join("+", new[] { Control ? "Ctrl" : null, Alt ? "Alt" : null, Shift ? "Shift" : null, KeyboardShortcuts.KeyLabel(Key) }.Where(part => part != null));
}

internal sealed record ShortcutCommand(string Id, string Name, string Category, ShortcutChord? Default);

internal static class KeyboardShortcuts
{
    /// <summary>
    /// Order matters: Validate walks this list, so a conflict message names the earlier command
    /// first, and Resolve returns the first matching id.
    /// </summary>
    internal static readonly IReadOnlyList<ShortcutCommand> Commands = Array.AsReadOnly(new[] {
        new ShortcutCommand("new-entry", "New entry", "Entries", new ShortcutChord(78, Alt: true)),
        new ShortcutCommand("edit-entry", "Edit selected entry", "Entries", new ShortcutChord(69, Control: true)),
        new ShortcutCommand("copy-username", "Copy username", "Entries", new ShortcutChord(85, Control: true, Shift: true)),
        new ShortcutCommand("copy-password", "Copy password", "Entries", new ShortcutChord(80, Control: true, Shift: true)),
        new ShortcutCommand("search", "Search entries", "Entries", new ShortcutChord(70, Control: true)),
        new ShortcutCommand("save", "Save vault", "Vault", new ShortcutChord(83, Control: true)),
        new ShortcutCommand("lock", "Lock vault", "Vault", new ShortcutChord(76, Control: true)),
        new ShortcutCommand("all-entries", "All entries", "Navigation", null),
        new ShortcutCommand("favorites", "Favorites", "Navigation", null),
        new ShortcutCommand("recent", "Recent entries", "Navigation", null),
        new ShortcutCommand("security", "Security Center", "Tools", null),
        new ShortcutCommand("recovery", "Recovery", "Tools", null),
        new ShortcutCommand("settings", "Settings", "Tools", new ShortcutChord(188, Control: true)),
        new ShortcutCommand("generator", "Password generator", "Tools", null),
        new ShortcutCommand("imports", "Import data", "Tools", null),
        new ShortcutCommand("organize", "Manage folders", "Tools", null),
        new ShortcutCommand("shortcuts", "Keyboard shortcuts", "Tools", new ShortcutChord(75, Control: true))
    });
    /// <summary>
    /// The accepted key codes are 26 letters from 0x41, 10 digits from 0x30, 12 function keys from
    /// 0x70, and ten punctuation codes, each of which has its own case in KeyLabel.
    /// </summary>
    internal static readonly IReadOnlyList<int> Keys = Array.AsReadOnly(Enumerable.Range(0x41, 26).Concat(Enumerable.Range(0x30, 10)).Concat(Enumerable.Range(0x70, 12)).Concat(new[] { 0xBC, 0xBE, 0xBF, 0xBA, 0xBB, 0xBD, 0xDB, 0xDD, 0xDC, 0xC0 }).ToArray());

    /// <summary>
    /// Version 1 lacks the two copy commands, and Parse upgrades it to the full set.
    /// </summary>
    private sealed record StoredShortcuts(int Version, Dictionary<string, ShortcutChord?> Bindings);

    internal static string Serialize(IReadOnlyDictionary<string, ShortcutChord?> bindings)
    {
        var error = Validate(bindings);
        if (error != null) throw new ArgumentException(error, nameof(bindings));
        // Writing always uses version 2, and the bindings are copied into a concrete ordinal
        // dictionary to match the record's field type.
        return JsonSerializer.Serialize(new StoredShortcuts(2, bindings.ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.Ordinal)));
    }

    internal static Dictionary<string, ShortcutChord?> Parse(string json)
    {
        var stored = JsonSerializer.Deserialize<StoredShortcuts>(json);
        // Rejects a null result, any version outside 1 to 2, and missing Bindings.
        if (stored is not { Version: >= 1 and <= 2, Bindings: not null }) {
            throw new JsonException("The keyboard shortcut settings format is unsupported or incomplete.");
        }
        if (stored.Version == 1) {
            // A version 1 file must hold exactly the catalogue minus the two copy commands, with
            // nothing extra.
            var previous = Commands.Where(command => command.Id is not ("copy-username" or "copy-password")).ToArray();
            if (stored.Bindings.Count != previous.Length || previous.Any(command => !stored.Bindings.ContainsKey(command.Id))) {
                throw new JsonException("The previous shortcut settings are incomplete.");
            }
            // Each copy command gets its default unless an existing binding already uses that
            // chord, in which case it starts unbound. For example, if save was rebound to
            // Ctrl+Shift+P, copy-password becomes null, which keeps the later Validate from
            // reporting a duplicate.
            foreach (var command in Commands.Where(command => command.Id is "copy-username" or "copy-password")) {
                stored.Bindings.Add(
                    command.Id,
                    stored.Bindings.Values.Contains(command.Default) ? null : command.Default);
            }
        }
        var error = Validate(stored.Bindings);
        if (error != null) throw new JsonException(error);
        // Returns a fresh dictionary with ordinal keys rather than the deserialized instance.
        return new Dictionary<string, ShortcutChord?>(stored.Bindings, StringComparer.Ordinal);
    }

    /// <summary>
    /// Letter and digit codes equal their character codes, so they print as themselves. 0x70 gives
    /// F1 and 0x7B gives F12.
    /// </summary>
    internal static string KeyLabel(int key) => key switch
    {
        >= 0x41 and <= 0x5A => ((char)key).ToString(),
        >= 0x30 and <= 0x39 => ((char)key).ToString(),
        >= 0x70 and <= 0x7B => $"F{key - 0x70 + 1}",
        0xBC => ",",
        0xBE => ".",
        0xBF => "/",
        0xBA => ";",
        0xBB => "=",
        0xBD => "-",
        0xDB => "[",
        0xDD => "]",
        0xDC => "\\",
        0xC0 => "`",
        _ => "Unknown"
    };

    internal static Dictionary<string, ShortcutChord?> Defaults() => Commands.ToDictionary(command => command.Id, command => command.Default, StringComparer.Ordinal);
    /// <summary>
    /// Returns the message of the first rule that fails, or null. Without Ctrl or Alt, only
    /// function keys pass, so Shift+F5 is accepted but Shift+A is not.
    /// </summary>
    internal static string? ValidateChord(ShortcutChord chord)
    {
        if (!Keys.Contains(chord.Key)) return "Choose a letter, number, function key, or supported punctuation key.";
        if (chord.Control && chord.Alt) return "Ctrl+Alt is reserved for keyboard layouts that use AltGr. Choose another combination.";
        if (!chord.Control && !chord.Alt && chord.Key is < 0x70 or > 0x7B) return "Use Ctrl or Alt with a letter, number, or punctuation key so typing still works.";
        if (chord.Alt && chord.Key == 0x73) return "Alt+F4 is reserved for closing the window.";
        if (chord.Alt && chord.Key is 0x45 or 0x46 or 0x48 or 0x54 or 0x56) return "That Alt combination is reserved for the application menu.";
        // Only function keys reach this check without Ctrl or Alt, because the earlier rule
        // already rejects the other unmodified keys.
        if (!chord.Control && !chord.Alt && chord.Key == 0x79) return "F10 is reserved for keyboard access to the application menu.";
        if (chord.Control && chord.Key is 0x41 or 0x43 or 0x56 or 0x58 or 0x59 or 0x5A) return "That combination is reserved for text selection, clipboard editing, or undo/redo.";
        return null;
    }

    internal static string? Validate(IReadOnlyDictionary<string, ShortcutChord?> bindings)
    {
        // A count mismatch catches extra ids, and the Any check catches missing ones.
        if (bindings.Count != Commands.Count || Commands.Any(command => !bindings.ContainsKey(command.Id))) return "The shortcut settings do not contain the supported command set.";
        // Chords are compared by record equality, so Ctrl+K and Ctrl+Shift+K count as different
        // chords.
        var seen = new Dictionary<ShortcutChord, string>();
        foreach (var command in Commands) {
            var chord = bindings[command.Id];
            if (chord is null) continue;
            if (ValidateChord(chord) is { } error) return command.Name + ": " + error;
            if (seen.TryGetValue(chord, out var first)) return $"{chord.Display} is assigned to both {first} and {command.Name}. Change or disable the other binding first.";
            seen.Add(chord, command.Name);
        }
        return null;
    }

    /// <summary>
    /// Passing a null chord unbinds the command. Validation covers the whole candidate set, so an
    /// assignment also fails while any other binding is invalid, and on failure bindings is left
    /// unchanged.
    /// </summary>
    internal static bool TryAssign(Dictionary<string, ShortcutChord?> bindings, string commandId, ShortcutChord? chord, out string? error)
    {
        if (!bindings.ContainsKey(commandId)) { error = "Unknown shortcut command."; return false; }
        var candidate = new Dictionary<string, ShortcutChord?>(bindings, StringComparer.Ordinal) { [commandId] = chord };
        error = Validate(candidate);
        if (error != null) return false;
        bindings[commandId] = chord;
        return true;
    }

    internal static string? Resolve(IReadOnlyDictionary<string, ShortcutChord?> bindings, int key, bool control, bool alt, bool shift, bool windowsKey = false)
    {
        // ShortcutChord has no field for the Windows key, so chords that use it never resolve.
        if (windowsKey) return null;
        var chord = new ShortcutChord(key, control, alt, shift);
        // Returns null when no command is bound to the exact key and modifier combination.
        return Commands.FirstOrDefault(command => bindings.TryGetValue(command.Id, out var assigned) && assigned == chord)?.Id;
    }
}
