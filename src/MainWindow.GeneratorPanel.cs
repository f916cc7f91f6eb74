/*
 * Drives the password generator panel and several item-editor widgets: preset buttons, option
 * controls, TOTP setup from a QR image, SSH key concealment, the password reveal box, strength and
 * reuse hints, tags, and inline folder creation. Generator controls write into the immutable
 * generatorOptions record through `with` copies, and then RegeneratePassword asks
 * PassaryCoreBridge for a new password and fills the strength, entropy and crack-time text. The
 * generatorUiReady flag gates every option handler, so control changes made in code do not trigger
 * regeneration. The updatingItemPasswordReveal and updatingEditorTags flags stop paired controls
 * and the tag box from re-entering their own change handlers.
 */
using System.Text.Json;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace WelleZo;

public sealed partial class MainWindow
{
    private void GeneratorPresetButton_Click(object sender, RoutedEventArgs e)
    {
        // The preset index comes from the clicked element's string Tag. Tags 1 to 5 pick the named
        // presets, and any other integer, including 0, falls through to StandardStrong.
        if (!generatorUiReady || sender is not FrameworkElement { Tag: string tag } || !int.TryParse(tag, out var index))
        {
            return;
        }

        // The stored index is what UpdateGeneratorPresetButtons compares against, so it must match
        // the button order in that array (0 is Standard, 5 is Diceware).
        generatorPresetIndex = index;
        var preset = index switch
        {
            1 => GeneratorOptions.HighEntropy(),
            2 => GeneratorOptions.Paranoid(),
            3 => GeneratorOptions.PinCode(),
            4 => GeneratorOptions.Base64Safe(),
            5 => GeneratorOptions.Diceware(),
            _ => GeneratorOptions.StandardStrong()
        };

        UpdateGeneratorPresetButtons();
        ApplyGeneratorPreset(preset, regenerate: true);
    }

    void UpdateGeneratorPresetButtons()
    {
        Button[] buttons =
        [
            StandardPresetButton, HighEntropyPresetButton, ParanoidPresetButton,
            PinPresetButton, Base64PresetButton, DicewarePresetButton
        ];

        for (var i = 0; i < buttons.Length; i++)
        {
            var selected = i == generatorPresetIndex;
            // Each button gets one of two brush sets from the shell resources, and only the button
            // whose position equals generatorPresetIndex gets the violet set.
            buttons[i].Background = (Brush)RootShell.Resources[selected ? "VioletSoft" : "Surface"];
            buttons[i].Foreground = (Brush)RootShell.Resources[selected ? "VioletChipText" : "TextSecondary"];
            buttons[i].BorderBrush = (Brush)RootShell.Resources[selected ? "VioletChipBorder" : "Border"];
        }
    }

    void ToggleGeneratedPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        showGeneratedPassword = !showGeneratedPassword;
        UpdateGeneratedPasswordDisplay();
    }

    void UpdateGeneratedPasswordDisplay()
    {
        if (generatedPassword is null) { GeneratedPasswordBox.Text = ""; return; }
        GeneratedPasswordBox.Text = showGeneratedPassword
            ? generatedPassword.Password
            : new('•', Math.Min(generatedPassword.Password.Length, 32));
    }

    private void GeneratorLengthSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (!generatorUiReady) return;
        // The slider value is a double and is rounded to the nearest whole length before the
        // options are replaced.
        generatorOptions = generatorOptions with { Length = (int)Math.Round(e.NewValue) };
        GeneratorLengthLabel.Text = generatorOptions.Length.ToString();
        RegeneratePassword();
    }

    private void DicewareWordsBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Non-numeric text, or a count outside 1 to 12, is ignored, and the options keep the last
        // valid word count.
        if (!generatorUiReady || !int.TryParse(DicewareWordsBox.Text, out var words) || words is < 1 or > 12)
        {
            return;
        }

        generatorOptions = generatorOptions with { DicewareWords = words };
        RegeneratePassword();
    }

    private void DicewareSeparatorBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!generatorUiReady) return;
        generatorOptions = generatorOptions with { DicewareSeparator = DicewareSeparatorBox.Text };
        RegeneratePassword();
    }

    private void GeneratorOption_Changed(object sender, RoutedEventArgs e)
    {
        if (!generatorUiReady) return;
        // All five checkboxes are read together each time, so any single toggle rebuilds the full
        // character-class set.
        generatorOptions = generatorOptions with
        {
            Uppercase = GeneratorUppercaseBox.IsChecked == true,
            Lowercase = GeneratorLowercaseBox.IsChecked == true,
            Numbers = GeneratorNumbersBox.IsChecked == true,
            Symbols = GeneratorSymbolsBox.IsChecked == true,
            Ambiguous = GeneratorAvoidAmbiguousBox.IsChecked != true
        };
        RegeneratePassword();
    }

    void ApplyGeneratorPreset(GeneratorOptions preset, bool regenerate)
    {
        generatorOptions = preset;
        var wasReady = generatorUiReady;
        // The ready flag is cleared while controls are set in code, so their change handlers
        // return early instead of overwriting the preset or regenerating once per control. The
        // previous value is restored afterwards, so a call made before the UI is ready leaves it
        // not ready.
        generatorUiReady = false;
        // The minimum is set before the value so the clamp uses the new bound. A PIN preset of
        // length 6 would otherwise be raised to 12.
        GeneratorLengthSlider.Minimum = preset.Type == "pin" ? 4 : 12;
        GeneratorLengthSlider.Value = Math.Clamp(preset.Length, (int)GeneratorLengthSlider.Minimum, (int)GeneratorLengthSlider.Maximum);
        GeneratorLengthLabel.Text = preset.Length.ToString();
        DicewareWordsBox.Text = preset.DicewareWords.ToString();
        DicewareSeparatorBox.Text = preset.DicewareSeparator;
        GeneratorUppercaseBox.IsChecked = preset.Uppercase;
        GeneratorLowercaseBox.IsChecked = preset.Lowercase;
        GeneratorNumbersBox.IsChecked = preset.Numbers;
        GeneratorSymbolsBox.IsChecked = preset.Symbols;
        GeneratorAvoidAmbiguousBox.IsChecked = !preset.Ambiguous;
        // The diceware type shows the word panel instead of the length slider, and only the random
        // type shows the character-class checkboxes.
        GeneratorLengthPanel.Visibility = preset.Type == "diceware" ? Visibility.Collapsed : Visibility.Visible;
        DicewarePanel.Visibility = preset.Type == "diceware" ? Visibility.Visible : Visibility.Collapsed;
        var randomVisibility = preset.Type == "random" ? Visibility.Visible : Visibility.Collapsed;
        GeneratorUppercaseBox.Visibility = randomVisibility;
        GeneratorLowercaseBox.Visibility = randomVisibility;
        GeneratorNumbersBox.Visibility = randomVisibility;
        GeneratorSymbolsBox.Visibility = randomVisibility;
        GeneratorAvoidAmbiguousBox.Visibility = randomVisibility;
        generatorUiReady = wasReady;
        // Regeneration happens after the ready flag is restored, and only when the caller asks for
        // it.
        if (regenerate) RegeneratePassword();
    }

    void RegeneratePassword()
    {
        var generated = PassaryCoreBridge.GeneratePassword(generatorOptions);
        // On failure the old password is dropped and both copy and use are disabled, so a stale
        // value cannot be copied. The strength and entropy texts keep their previous contents.
        if (!generated.Ok || generated.Generator is null)
        {
            StatusText.Text = generated.Error ?? "Could not generate password.";
            generatedPassword = null;
            UpdateGeneratedPasswordDisplay();
            CopyGeneratedPasswordButton.IsEnabled = false;
            UseGeneratedPasswordButton.IsEnabled = false;
            return;
        }

        generatedPassword = generated.Generator;
        UpdateGeneratedPasswordDisplay();
        GeneratorStrengthText.Text = generated.Generator.StrengthLabel;
        // Entropy is capped at 120 bits and taken as a fraction of the bar. At 60 bits with the
        // 300 fallback width, the bar is 150 wide.
        var fillFraction = Math.Min(generated.Generator.Entropy, 120) / 120.0;
        // Before layout ActualWidth is 0, so a fixed 300 is used for the track width.
        var fillWidth = GeneratorStrengthTrack.ActualWidth > 0 ? GeneratorStrengthTrack.ActualWidth : 300;
        GeneratorStrengthBar.Width = fillWidth * fillFraction;
        GeneratorCharsetText.Text = $"{generated.Generator.CharsetSummary} · {generated.Generator.CharsetSize} characters";
        GeneratorEntropyText.Text = $"{generated.Generator.Entropy} bits";
        GeneratorOnlineText.Text = generated.Generator.EstimatedOnlineThrottled;
        GeneratorSlowText.Text = generated.Generator.EstimatedOfflineSlowHash;
        GeneratorFastText.Text = generated.Generator.EstimatedOfflineFastGpu;
        GeneratorWarningsText.Text = string.Join("\n", generated.Generator.Warnings);
        CopyGeneratedPasswordButton.IsEnabled = true;
        UseGeneratedPasswordButton.IsEnabled = true;
        StatusText.Text = "Password generated.";
    }

    private void ShowTotpButton_Click(object sender, RoutedEventArgs e)
    {
        // A TOTP code needs both an open session and a selected item, otherwise the click does
        // nothing.
        if (sessionId is not { } id || selectedItem is null) return;
        var code = PassaryCoreBridge.TotpCode(id, selectedItem.Id, null);
        if (!code.Ok || code.Code is null) { StatusText.Text = code.Error ?? "Could not generate TOTP."; return; }
        TotpCodeText.Text = "Current TOTP: " + code.Code;
        StatusText.Text = "TOTP generated.";
    }

    async void ScanTotpQrButton_Click(object sender, RoutedEventArgs e)
    {
        if (sessionId is not { } id) return;
        // Each scan takes a new version number. IsCurrentSetup checks that both the session and
        // the version are unchanged, so a scan that finishes after a newer scan or a session
        // change drops its result.
        var setupVersion = ++totpSetupVersion;
        bool IsCurrentSetup() => sessionId == id && setupVersion == totpSetupVersion;
        var image = await PickFileAsync(".png", ".jpg", ".jpeg", ".webp");
        // The version is checked again after the file picker returns, because the user may have
        // started another scan or the session may have ended while the picker was open.
        if (image is null || !IsCurrentSetup()) return;

        SetTotpQrProcessing(true);
        ClearTotpSetupError();
        pendingTotpEditorItem = null;
        TotpPreviewPanel.Visibility = Visibility.Collapsed;
        // The pending QR configuration is cleared first, so saving stays possible only if a secret
        // is already typed in the setup box.
        SaveTotpSetupButton.IsEnabled = !string.IsNullOrWhiteSpace(TotpSecretSetupBox.Password);
        try
        {
            var decoded = (await QrCodeImageDecoder.DecodeAsync(image)).Trim();
            if (!IsCurrentSetup()) return;
            var directOtpAuth = decoded.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase);
            var config = directOtpAuth
                ? PassaryCoreBridge.ParseTotpEditorInput(decoded)
                : PassaryCoreBridge.NormalizeTotpEditorItem(new VaultTotpEditorItem(
                    null, decoded, null, null, null, "SHA1", 6, 30, 0));
            SetPendingTotp(config, directOtpAuth);
            StatusText.Text = "TOTP configuration read from QR image. Review it before adding it.";
        }
        catch (Exception error)
        {
            // Errors from a superseded scan are ignored, so they cannot overwrite the state of the
            // current one.
            if (!IsCurrentSetup()) return;
            var message = "The TOTP QR image could not be decoded: " + error.Message;
            ShowTotpSetupError(message);
            StatusText.Text = message;
        }
        finally
        {
            // The processing state is cleared only by the current scan, so an older scan that
            // finishes late does not end a newer scan's busy state.
            if (IsCurrentSetup()) SetTotpQrProcessing(false);
        }
    }

    void ClearFolderButton_Click(object sender, RoutedEventArgs e) => FolderCombo.SelectedItem = EditorRootFolder;

    void FolderCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // This handler can fire during page construction before the clear button exists, hence the
        // null check. The button is enabled only when a real folder is selected.
        if (ClearFolderButton is not null) ClearFolderButton.IsEnabled = SelectedEditorFolderId() is not null;
    }

    void RevealSshPrivateKeyButton_Click(object sender, RoutedEventArgs e) =>
        SetSshPrivateKeyRevealed(true);

    void HideSshPrivateKeyButton_Click(object sender, RoutedEventArgs e) =>
        SetSshPrivateKeyRevealed(false);

    private void SshPrivateKeyBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Emptying the key box forces revealed mode, so the editor stays visible for typing
        // instead of collapsing behind the concealed panel.
        if (string.IsNullOrEmpty(SshPrivateKeyBox.Text)) sshPrivateKeyRevealed = true;
        SetSshPrivateKeyRevealed(sshPrivateKeyRevealed);
        UpdateEditorPreview();
    }

    void SetSshPrivateKeyRevealed(bool revealed)
    {
        // The panels may not exist yet when the text handler first fires, so the method does
        // nothing until all three are created.
        if (SshPrivateKeyConcealedPanel is null ||
            SshPrivateKeyEditorPanel is null ||
            HideSshPrivateKeyButton is null) return;

        var hasValue = !string.IsNullOrEmpty(SshPrivateKeyBox.Text);
        // Concealment only applies when there is a value. An empty key is always treated as
        // revealed, whatever was requested.
        sshPrivateKeyRevealed = !hasValue || revealed;
        SshPrivateKeyConcealedPanel.Visibility =
            hasValue && !sshPrivateKeyRevealed ? Visibility.Visible : Visibility.Collapsed;
        SshPrivateKeyEditorPanel.Visibility =
            !hasValue || sshPrivateKeyRevealed ? Visibility.Visible : Visibility.Collapsed;
        HideSshPrivateKeyButton.Visibility =
            hasValue && sshPrivateKeyRevealed ? Visibility.Visible : Visibility.Collapsed;
        if (SshPrivateKeyLengthText is not null)
        {
            SshPrivateKeyLengthText.Text = hasValue
                ? $"{SshPrivateKeyBox.Text.Length:N0} encrypted characters"
                : "";
        }
    }

    private void ItemPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // The mirrored copy into the plain-text box only happens while that box is visible, and
        // the flag stops its TextChanged handler from writing back.
        if (!updatingItemPasswordReveal && ItemPasswordRevealBox.Visibility == Visibility.Visible)
        {
            updatingItemPasswordReveal = true;
            ItemPasswordRevealBox.Text = ItemPasswordBox.Password;
            updatingItemPasswordReveal = false;
        }
        UpdateEditorPreview();
        if (PasswordStrengthPanel is null) return;
        // Strength analysis is debounced: each keystroke stops and restarts a 300 ms timer, so
        // analysis runs once typing pauses.
        passwordAnalysisTimer?.Stop();
        passwordAnalysisTimer ??= new DispatcherTimer();
        passwordAnalysisTimer.Interval = TimeSpan.FromMilliseconds(300);
        // Removing the handler before adding it keeps exactly one Tick subscription on the reused
        // timer.
        passwordAnalysisTimer.Tick -= PasswordAnalysisTimer_Tick;
        passwordAnalysisTimer.Tick += PasswordAnalysisTimer_Tick;
        passwordAnalysisTimer.Start();
    }

    private void ItemPasswordRevealBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // This returns early when the change came from code syncing the password box, which avoids
        // an endless loop between the two boxes.
        if (updatingItemPasswordReveal) return;
        updatingItemPasswordReveal = true;
        ItemPasswordBox.Password = ItemPasswordRevealBox.Text;
        updatingItemPasswordReveal = false;
    }

    void RevealItemPasswordButton_Click(object sender, RoutedEventArgs e) =>
        SetItemPasswordRevealed(ItemPasswordRevealBox.Visibility != Visibility.Visible);

    void SetItemPasswordRevealed(bool revealed, bool focus = true)
    {
        updatingItemPasswordReveal = true;
        // Text is copied from the box being hidden into the box being shown. The reverse copy only
        // happens if the plain box was actually visible.
        if (revealed) ItemPasswordRevealBox.Text = ItemPasswordBox.Password;
        else if (ItemPasswordRevealBox.Visibility == Visibility.Visible) ItemPasswordBox.Password = ItemPasswordRevealBox.Text;
        updatingItemPasswordReveal = false;

        ItemPasswordBox.Visibility = revealed ? Visibility.Collapsed : Visibility.Visible;
        ItemPasswordRevealBox.Visibility = revealed ? Visibility.Visible : Visibility.Collapsed;
        RevealItemPasswordIcon.Glyph = revealed ? "\uED1A" : "\uE890";
        ToolTipService.SetToolTip(RevealItemPasswordButton, revealed ? "Hide password" : "Reveal password");
        if (!focus) return;
        Control active = revealed ? ItemPasswordRevealBox : ItemPasswordBox;
        active.Focus(FocusState.Programmatic);
        // The caret is moved to the end so typing continues after the revealed text.
        if (revealed) ItemPasswordRevealBox.SelectionStart = ItemPasswordRevealBox.Text.Length;
    }

    private void PasswordAnalysisTimer_Tick(object? sender, object? e)
    {
        // The timer is one-shot per pause and is stopped at once so it does not tick again.
        passwordAnalysisTimer?.Stop();
        if (ItemTypeCombo.SelectedValue as string != "login")
        {
            PasswordStrengthPanel.Visibility = Visibility.Collapsed;
            PasswordReuseWarning.Visibility = Visibility.Collapsed;
            return;
        }
        var password = ItemPasswordBox.Password;
        if (string.IsNullOrEmpty(password))
        {
            PasswordStrengthPanel.Visibility = Visibility.Collapsed;
            PasswordReuseWarning.Visibility = Visibility.Collapsed;
            return;
        }

        // Five checks can each add one point, and the total is capped at 4. For example,
        // "Abc12345" passes length 8, mixed case and digit, which gives 3, shown as "Good" in
        // blue.
        var score = 0;
        if (password.Length >= 8) score++;
        if (password.Length >= 12) score++;
        if (password.Any(char.IsLower) && password.Any(char.IsUpper)) score++;
        if (password.Any(char.IsDigit)) score++;
        if (password.Any(character => !char.IsLetterOrDigit(character))) score++;
        score = Math.Min(score, 4);
        var (strengthLabel, colorKey) = score switch
        {
            4 => ("Strong", "Emerald"), 3 => ("Good", "Blue"), 2 => ("Fair", "Amber"), 1 => ("Weak", "Red"), _ => ("", "Red")
        };

        var color = (Brush)RootShell.Resources[colorKey];
        ItemPasswordStrengthText.Text = strengthLabel;
        ItemPasswordStrengthText.Foreground = color;
        // Unfilled bars use a nearly transparent white. Bar i is coloured when score is at least
        // i+1.
        var inactive = new SolidColorBrush(Windows.UI.Color.FromArgb(15, 255, 255, 255));
        var bars = new[] { ItemPasswordStrengthBar1, ItemPasswordStrengthBar2, ItemPasswordStrengthBar3, ItemPasswordStrengthBar4 };
        for (var i = 0; i < bars.Length; i++)
            bars[i].Background = score >= i + 1 ? color : inactive;
        PasswordStrengthPanel.Visibility = Visibility.Visible;

        string[] reusedNames = [];
        if (sessionId is { } sid)
        {
            // The current item's id is passed so its own saved password is not reported as reuse.
            // At most three names are shown, and a failed lookup shows no warning.
            var reused = PassaryCoreBridge.PasswordReuseNames(sid, password, selectedItem?.Id);
            if (reused.Ok) reusedNames = (reused.Items ?? []).Take(3).ToArray();
        }
        PasswordReuseWarning.Visibility = reusedNames.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        PasswordReuseText.Text = reusedNames.Length > 0 ? "This password is already active in " + string.Join(", ", reusedNames) + ". Generate a unique password for this entry." : "";
    }

    void SuggestedTagButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string tag }) AddEditorTag(tag);
    }

    private void TagsBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (updatingEditorTags || TagsBox is null || !TagsBox.Text.Contains(','))
            return;

        // Every piece before the last comma becomes a tag, and the last piece stays in the box as
        // unfinished input. "a, b,c" adds "a" and "b" and leaves "c".
        var values = TagsBox.Text.Split(',');
        foreach (var value in values.Take(values.Length - 1)) AddEditorTag(value);
        SetTagBuffer(values[^1].TrimStart());
    }

    void TagsBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        AddEditorTag(TagsBox.Text);
        SetTagBuffer("");
        // Marking Enter handled keeps the key from reaching other handlers after the tag is
        // committed.
        e.Handled = true;
    }

    void AddEditorTag(string value)
    {
        var tag = value.Trim();
        // Tags are trimmed, and empty or exact-case duplicates are skipped, so "Work" and "work"
        // are both kept.
        if (tag.Length == 0 || editorTags.Contains(tag, StringComparer.Ordinal)) return;
        editorTags.Add(tag);
        RefreshEditorTags();
    }

    void SetEditorTags(IEnumerable<string> values)
    {
        editorTags.Clear();
        foreach (var value in values)
        {
            var tag = value.Trim();
            if (tag.Length > 0 && !editorTags.Contains(tag, StringComparer.Ordinal)) editorTags.Add(tag);
        }
        // The text box buffer is reset when the tag set is replaced, so leftover input from the
        // previous item does not carry over.
        SetTagBuffer("");
        RefreshEditorTags();
    }

    void SetTagBuffer(string value)
    {
        // The flag makes TagsBox_TextChanged ignore this programmatic edit, so the buffer is not
        // split again.
        updatingEditorTags = true;
        TagsBox.Text = value;
        TagsBox.SelectionStart = TagsBox.Text.Length;
        updatingEditorTags = false;
    }

    void RefreshEditorTags()
    {
        if (EditorTagChips is null) return;
        // A fresh array is assigned so the chip list rebinds to the current tags.
        EditorTagChips.ItemsSource = editorTags.ToArray();
        UpdateSuggestedTags();
    }

    void UpdateSuggestedTags()
    {
        if (SuggestedTagsList is null || TagsBox is null) return;
        string[] defaults = ["Work", "Personal", "Finance", "Social"];
        // Suggestions list the four defaults first, then existing vault tag names. They are
        // deduplicated by exact text, exclude tags already on the item, and are limited to ten.
        SuggestedTagsList.ItemsSource = defaults
            .Concat(tags.Select(tag => tag.Name))
            .Distinct(StringComparer.Ordinal)
            .Where(tag => !editorTags.Contains(tag, StringComparer.Ordinal))
            .Take(10)
            .ToArray();
    }

    void RemoveEditorTagButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string removedTag }) return;
        // Every tag equal to the chip's Tag by ordinal comparison is removed. Tags are already
        // unique, so in practice one is removed.
        editorTags.RemoveAll(tag => tag.Equals(removedTag, StringComparison.Ordinal));
        RefreshEditorTags();
    }

    void CreateInlineFolderButton_Click(object sender, RoutedEventArgs e)
    {
        FolderSelectionPanel.Visibility = Visibility.Collapsed;
        InlineFolderPanel.Visibility = Visibility.Visible;
        // Focus moves to the name box so the user can type the new folder name at once.
        InlineFolderNameBox.Focus(FocusState.Keyboard);
    }

    void CancelInlineFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling clears the name, so reopening the panel starts empty.
        InlineFolderNameBox.Text = "";
        InlineFolderPanel.Visibility = Visibility.Collapsed;
        FolderSelectionPanel.Visibility = Visibility.Visible;
    }

    void InlineFolderNameBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            e.Handled = true;
            // Enter saves and Escape cancels by calling the button handlers directly, and both
            // keys are marked handled so they do not bubble to the window.
            SaveInlineFolderButton_Click(sender, new RoutedEventArgs());
        }
        else if (e.Key == VirtualKey.Escape)
        {
            e.Handled = true;
            CancelInlineFolderButton_Click(sender, new RoutedEventArgs());
        }
    }
}
