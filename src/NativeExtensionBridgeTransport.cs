using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WelleZo;

/// <summary>
/// The named-pipe server of the browser extension bridge. Each message is a 4-byte little-endian
/// length followed by that many bytes of UTF-8 JSON, in both directions. Every connection is served
/// on its own until the client closes it; a message past the protocol's size cap, or one that is
/// not JSON, closes that connection only.
/// </summary>
internal static class NativeExtensionBridgeTransport
{
    public static async Task RunAsync(
        string pipeName,
        Func<JsonNode, CancellationToken, Task<JsonObject>> handler,
        CancellationToken cancellationToken)
    {
        var server = Listen(pipeName);
        while (true)
        {
            try
            {
                await server.WaitForConnectionAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                await server.DisposeAsync();
                return;
            }
            // The next instance listens before this connection is served, so the pipe name never
            // goes without a listener while one connection closes and the next arrives.
            var connection = server;
            server = Listen(pipeName);
            _ = ServeAsync(connection, handler, cancellationToken);
        }
    }

    // CurrentUserOnly keeps other accounts on the machine off the pipe.
    static NamedPipeServerStream Listen(string pipeName) => new(pipeName, PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    static async Task ServeAsync(
        NamedPipeServerStream connection,
        Func<JsonNode, CancellationToken, Task<JsonObject>> handler,
        CancellationToken cancellationToken)
    {
        await using var pipe = connection;
        try
        {
            while (await ReadMessageAsync(pipe, cancellationToken) is { } request)
            {
                var response = await handler(request, cancellationToken);
                await WriteMessageAsync(pipe, response, cancellationToken);
            }
        }
        catch (Exception error) when (error is IOException or JsonException or OperationCanceledException or InvalidDataException)
        {
            // The connection is dropped; the server keeps accepting others.
        }
    }

    /// <summary>
    /// Null when the client closed the pipe before a new message began.
    /// </summary>
    internal static async Task<JsonNode?> ReadMessageAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        var read = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, cancellationToken);
        if (read == 0) return null;
        if (read < header.Length) throw new InvalidDataException("The bridge message header is incomplete.");
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length is <= 0 or > NativeExtensionBridgeProtocol.MaximumMessageBytes)
            throw new InvalidDataException("The bridge message size is invalid.");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, cancellationToken);
        return JsonNode.Parse(body) ?? throw new InvalidDataException("The bridge message is empty.");
    }

    internal static async Task WriteMessageAsync(Stream stream, JsonNode message, CancellationToken cancellationToken)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message);
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }
}
