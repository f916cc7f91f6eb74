/*
 * Two immutable records: a vault context with each field optional, and a JSON response defaulting
 * to unmutated with no status.
 */
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Dispatching;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace WelleZo;

internal sealed record NativeExtensionVaultContext(
    ulong? SessionId,
    string? VaultId,
    string? FileName);

internal sealed record NativeExtensionBridgeResult(
    JsonObject Response,
    bool Mutated = false,
    string? Status = null);
