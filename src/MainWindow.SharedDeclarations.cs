/*
 * Holds the declarations shared across the window's partial class: timing constants for automatic
 * sync, a shared HTTP client for breach checks, a pairing-ID pattern, record types for locked
 * drafts, locked changes, recovery snapshots and preferences, and small helpers for building
 * timestamp cards, custom fields and joined text. The field totpSetupVersion and the instance
 * field sessionId together let asynchronous TOTP setup work detect whether it has become stale.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Devices.Enumeration;
using Windows.Devices.Sensors;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Certificates;
using Windows.Security.Credentials.UI;
using Windows.Security.Credentials;
using Windows.Storage.FileProperties;
using Windows.Storage.Pickers;
using Windows.Storage.Provider;
using Windows.Storage.Search;
using Windows.Storage.Streams;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Notifications;
using Windows.UI;
using ZXing;
using ZXing.Common;

namespace WelleZo;

public sealed partial class MainWindow : Window
{
  private static readonly TimeSpan AutomaticSyncDelay = TimeSpan.FromMilliseconds(750);
  private static readonly TimeSpan AutomaticSyncPollInterval = TimeSpan.FromMinutes(5);
  /// <summary>
  /// One static client is reused by every caller, and each request is abandoned after 30 seconds.
  /// </summary>
  private static readonly HttpClient BreachHttpClient = new()
  {
    Timeout = TimeSpan.FromSeconds(30)
  };
  /// <summary>
  /// Accepts only the canonical version-4 UUID shape: the third group must start with 4 and the
  /// fourth with 8, 9, a or b, in either letter case.
  /// </summary>
  private static readonly Regex ExtensionPairingIdPattern = new(
    "^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$",
    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

  private long totpSetupVersion;
  private sealed record LockedDraft(
    ItemEditInput Item,
    string NoteId,
    string NoteTitle,
    string NoteBody);
  private sealed record LockedChanges(
    string VaultId,
    string OriginalPath,
    string DiskFingerprint,
    string EncryptedVault,
    byte[] ProtectedDraft);
  private readonly record struct RecoverySnapshotResult(
    string Status,
    string GenerationSha256,
    bool InternalSnapshotCreated = false);
  /// <summary>
  /// JsonRequired makes System.Text.Json deserialization throw when AutoLockMinutes is absent,
  /// rather than silently defaulting it to 0.
  /// </summary>
  private readonly record struct WindowsPreferences(
    [property: JsonRequired] int AutoLockMinutes,
    string RowDensity);

  /// <summary>
  /// Built once and shared as the editor's "no folder" choice.
  /// </summary>
  private static readonly FolderSummary EditorRootFolder = new("", "All Entries (No Folder)", null, null, "", "");

  internal static Border CreateTimestampCard(
    string label,
    string timestamp)
  {
    return new Border
    {
      Background = new SolidColorBrush(
        Windows.UI.Color.FromArgb(0x99, 0x0F, 0x17, 0x2A)),
      BorderBrush = new SolidColorBrush(
        Windows.UI.Color.FromArgb(0xFF, 0x33, 0x41, 0x55)),
      BorderThickness = new Thickness(1),
      CornerRadius = new CornerRadius(8),
      Padding = new Thickness(12),
      Child = new StackPanel
      {
        Spacing = 4,
        Children =
        {
          new TextBlock
          {
            // Uses the invariant culture so the caption is the same under every locale, for
            // example with a Turkish "i".
            Text = label.ToUpperInvariant(),
            Foreground = new SolidColorBrush(
              Windows.UI.Color.FromArgb(0xFF, 0x64, 0x74, 0x8B)),
            FontSize = 12,
            CharacterSpacing = 50
          },
          new TextBlock
          {
            Text = timestamp,
            Foreground = new SolidColorBrush(
              Windows.UI.Color.FromArgb(0xFF, 0xE2, 0xE8, 0xF0)),
            FontSize = 14
          }
        }
      }
    };
  }

  /// <summary>
  /// Async TOTP setup captures the session id and version at its start. Its result is accepted only
  /// if both still match and the overlay is still shown; otherwise it is treated as stale.
  /// </summary>
  private bool IsTotpSetupCurrent(ulong id, long setupVersion)
  {
    return sessionId == id &&
           setupVersion == totpSetupVersion &&
           TotpSetupOverlay.Visibility == Visibility.Visible;
  }

  private static void AddCustomField(List<VaultCustomFieldEditorItem> result, string label, string value, bool concealed = false)
  {
    // Null, empty or whitespace-only values are skipped, so no empty field rows are created. For
    // example, a label with value "" adds nothing, while "abc" with concealed set to true adds a
    // "concealed" field.
    if (!string.IsNullOrWhiteSpace(value))
    {
      result.Add(new VaultCustomFieldEditorItem(
        null,
        label,
        value,
        concealed ? "concealed" : "visible",
        null));
    }
  }

  internal static string JoinNonEmpty(string separator, params string[] values)
  {
    // Null and blank entries are dropped before joining. For example, (", ", "a", "", " ", "b")
    // gives "a, b".
    return string.Join(separator, values.Where(value => !string.IsNullOrWhiteSpace(value)));
  }
}
