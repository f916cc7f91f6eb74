// Stand-in for passary_platform, the native vault engine that src/PassaryCoreBridge.cs loads.
// The real engine is not part of this repository; this one is written from the bridge's calls:
// it is published with NativeAOT as a shared library exporting the three C functions the bridge
// imports, and answers the bridge's JSON envelope with the real work done in managed code.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PassaryPlatform;

/// <summary>
/// The C entry points. A request is the UTF-8 JSON envelope { protocolVersion, requestId,
/// operation, payload }; the reply echoes protocolVersion and requestId with either result or
/// error { message }. Reply strings are allocated here and released by passary_native_string_free.
/// </summary>
public static unsafe class Exports
{
    public const uint ProtocolVersion = 1;

    [UnmanagedCallersOnly(EntryPoint = "passary_native_protocol_version")]
    public static uint NativeProtocolVersion() => ProtocolVersion;

    [UnmanagedCallersOnly(EntryPoint = "passary_native_request_json")]
    public static nint RequestJson(byte* input, nuint inputLength)
    {
        var reply = Engine.Handle(new ReadOnlySpan<byte>(input, checked((int)inputLength)));
        var bytes = Encoding.UTF8.GetBytes(reply);
        var pointer = (byte*)NativeMemory.Alloc((nuint)bytes.Length + 1);
        bytes.CopyTo(new Span<byte>(pointer, bytes.Length));
        pointer[bytes.Length] = 0;
        return (nint)pointer;
    }

    [UnmanagedCallersOnly(EntryPoint = "passary_native_string_free")]
    public static void StringFree(nint value)
    {
        if (value != 0) NativeMemory.Free((void*)value);
    }
}

/// <summary>
/// A failure the caller is meant to read: its message becomes error.message.
/// </summary>
public sealed class EngineException(string message) : Exception(message);

/// <summary>
/// Routes each operation to its handler. Each file of operations adds its own handlers to
/// Operations from a module initializer, so the files stay independent of one another.
/// </summary>
public static partial class Engine
{
    internal static readonly Dictionary<string, Func<JsonObject, JsonNode?>> Operations = new(StringComparer.Ordinal);
    static readonly object Gate = new();

    [ModuleInitializer]
    internal static void RegisterSystem()
    {
        Operations["system.info"] = _ => new JsonObject
        {
            ["engine"] = "passary_platform stand-in",
            ["protocolVersion"] = ProtocolVersionNode(),
            ["deviceIdentityStorage"] = "in-memory stand-in identity"
        };
    }

    static JsonNode ProtocolVersionNode() => JsonValue.Create(Exports.ProtocolVersion);

    public static string Handle(ReadOnlySpan<byte> input)
    {
        JsonNode? requestId = null;
        try
        {
            var request = JsonNode.Parse(input) as JsonObject
                ?? throw new EngineException("The request is not a JSON object.");
            requestId = request["requestId"]?.DeepClone();
            if (request["protocolVersion"]?.GetValue<uint>() != Exports.ProtocolVersion)
                throw new EngineException("The protocol version is not supported.");
            var operation = request["operation"]?.GetValue<string>() ?? "";
            if (!Operations.TryGetValue(operation, out var handler))
                throw new EngineException($"Unknown operation '{operation}'.");
            var payload = request["payload"] as JsonObject ?? new JsonObject();
            JsonNode? result;
            // One request at a time: sessions and vaults are shared state.
            lock (Gate) result = handler(payload);
            return Reply(requestId, "result", result ?? new JsonObject());
        }
        catch (Exception error) when (error is EngineException or JsonException or FormatException
            or InvalidOperationException or KeyNotFoundException or ArgumentException
            or System.Security.Cryptography.CryptographicException)
        {
            return Reply(requestId, "error", new JsonObject { ["message"] = error.Message });
        }
    }

    static string Reply(JsonNode? requestId, string kind, JsonNode value) => new JsonObject
    {
        ["protocolVersion"] = ProtocolVersionNode(),
        ["requestId"] = requestId,
        [kind] = value
    }.ToJsonString();
}
