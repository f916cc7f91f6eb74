/*
 * Stores the encrypted vault as one resource on a WebDAV server over HTTPS, optionally with Basic
 * credentials that the constructor encodes once. Each read or write builds its request with
 * Request and sends it with SendAsync, which refuses redirects and responses whose request URI
 * differs from the endpoint. Reads return the body, a strong ETag and the descriptor. Writes are
 * conditional on If-None-Match or If-Match and are then verified by reading back.
 * ReadBoundedTextAsync and AssertStrongVersion are internal statics that the S3 transport also
 * uses for body limits and ETag checks.
 */
namespace WelleZo;

internal sealed class WebDavWindowsSyncTransport : IWindowsSyncTransport, IDisposable
{
    /// <summary>
    /// One instance serves as both the Accept media type and the PUT Content-Type.
    /// </summary>
    private static readonly System.Net.Http.Headers.MediaTypeHeaderValue VaultContentType = new("application/vnd.tornerio.vault+json");

    private readonly string vaultId;
    private readonly Uri endpoint;
    private readonly string? authorization;
    private readonly System.Net.Http.HttpClient client;

    public WebDavWindowsSyncTransport(
        string vaultId,
        string endpoint,
        string? username,
        string? password,
        System.Net.Http.HttpMessageHandler? handler = null)
    {
        this.vaultId = vaultId;
        this.endpoint = NormalizeEndpoint(endpoint);
        // Credentials must come as both or neither. An empty username with an empty password still
        // counts as provided and produces a header.
        if ((username is null) != (password is null))
        {
            throw new InvalidOperationException("WebDAV username and password must be provided together.");
        }
        // For example, username "u" and password "p" give "Basic dTpw".
        authorization = username is null
            ? null
            : $"Basic {Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{username}:{password}"))}";
        client = new System.Net.Http.HttpClient(handler ?? new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }, true)
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
    }

    /// <summary>
    /// Unlike the S3 endpoint, a query is allowed here because the URL is used exactly as given.
    /// </summary>
    public static Uri NormalizeEndpoint(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new InvalidOperationException("WebDAV requires an HTTPS object URL without embedded credentials or a fragment.");
        }
        return uri;
    }

    public async System.Threading.Tasks.Task<SelectedFolderReadResult> ReadAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        using var request = Request(System.Net.Http.HttpMethod.Get);
        using var response = await SendAsync(request, cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return SelectedFolderReadResult.Missing();
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new System.Net.Http.HttpRequestException($"The WebDAV read failed with HTTP {(int)response.StatusCode}.");
        }
        // The ETag is checked before the body is read, so a response without a strong ETag fails
        // without downloading.
        var version = StrongVersion(response);
        var content = await ReadBoundedTextAsync(response, cancellationToken);
        var descriptor = SelectedFolderSyncTransport.InspectEncryptedVault(content, vaultId);
        return SelectedFolderReadResult.Found(new SelectedFolderRemoteObject(content, version, descriptor));
    }

    public async System.Threading.Tasks.Task<SelectedFolderRemoteObject> WriteAsync(string encryptedVault, string? expectedVersion, System.Threading.CancellationToken cancellationToken = default)
    {
        var descriptor = SelectedFolderSyncTransport.InspectEncryptedVault(encryptedVault, vaultId);
        using var request = Request(System.Net.Http.HttpMethod.Put);
        request.Content = new System.Net.Http.ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(encryptedVault));
        request.Content.Headers.ContentType = VaultContentType;
        // No expected version means create only if absent; otherwise the PUT replaces the resource
        // only if its ETag still matches.
        if (expectedVersion is null)
        {
            request.Headers.TryAddWithoutValidation("If-None-Match", "*");
        }
        else
        {
            request.Headers.TryAddWithoutValidation("If-Match", AssertStrongVersion(expectedVersion));
        }

        using var response = await SendAsync(request, cancellationToken);
        // Only 412 counts as a lost race here; a 404 or 409 becomes the generic write failure.
        if (response.StatusCode == System.Net.HttpStatusCode.PreconditionFailed)
        {
            throw new SyncPreconditionException("The WebDAV object changed before the conditional write.", expectedVersion, ResponseVersion(response));
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new System.Net.Http.HttpRequestException($"The WebDAV write failed with HTTP {(int)response.StatusCode}.");
        }
        var remote = (await ReadAsync(cancellationToken)).Object
            ?? throw new System.IO.IOException("The WebDAV object was missing after a successful write.");
        // Both the full text and the descriptor hash must match the uploaded copy exactly.
        if (!string.Equals(remote.EncryptedVault, encryptedVault, StringComparison.Ordinal) ||
            !string.Equals(remote.Descriptor.ContentHash, descriptor.ContentHash, StringComparison.Ordinal))
        {
            throw new SyncPreconditionException("The WebDAV object changed before exact readback verification.", expectedVersion, remote.Version);
        }
        return remote;
    }

    public void Dispose() => client.Dispose();

    private System.Net.Http.HttpRequestMessage Request(System.Net.Http.HttpMethod method)
    {
        var request = new System.Net.Http.HttpRequestMessage(method, endpoint);
        // Every request, including PUT, asks for the vault media type and sets no-store.
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(VaultContentType.MediaType));
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoStore = true };
        request.Headers.Referrer = null;
        if (authorization is not null)
        {
            request.Headers.TryAddWithoutValidation("Authorization", authorization);
        }
        return request;
    }

    private async System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
    {
        System.Net.Http.HttpResponseMessage response;
        try
        {
            response = await client.SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new System.Net.Http.HttpRequestException("The WebDAV request timed out before a safe response was received.");
        }
        catch (System.Net.Http.HttpRequestException exception)
        {
            throw new System.Net.Http.HttpRequestException("The WebDAV request failed before a safe response was received.", exception);
        }
        if ((int)response.StatusCode is >= 300 and < 400)
        {
            response.Dispose();
            throw new System.Net.Http.HttpRequestException("The WebDAV server attempted a redirect; credentials were not forwarded.");
        }
        if (response.RequestMessage?.RequestUri is not { } responseUri || !Equals(responseUri, endpoint))
        {
            response.Dispose();
            throw new System.Net.Http.HttpRequestException("The WebDAV response came from a different endpoint.");
        }
        return response;
    }

    /// <summary>
    /// The body is read only after SendAsync returns the headers, so this separate 30-second linked
    /// token bounds the download and still honours the caller's cancellation.
    /// </summary>
    internal static async System.Threading.Tasks.Task<string> ReadBoundedTextAsync(System.Net.Http.HttpResponseMessage response, System.Threading.CancellationToken cancellationToken)
    {
        using var bodyTimeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bodyTimeout.CancelAfter(TimeSpan.FromSeconds(30));
        cancellationToken = bodyTimeout.Token;
        // A declared length over the limit fails before reading; when no length is declared, the
        // loop below enforces the limit by counting.
        if (response.Content.Headers.ContentLength is > SelectedFolderSyncTransport.MaximumVaultBytes)
        {
            throw new System.IO.IOException("The WebDAV response exceeds the 50 MiB limit.");
        }
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var output = new System.IO.MemoryStream();
        var buffer = new byte[64 * 1024];
        while (true)
        {
            var count = await input.ReadAsync(buffer, cancellationToken);
            if (count == 0)
            {
                break;
            }
            // The check comes before the write, so the buffer never exceeds the limit. For
            // example, 10 bytes under the limit plus a 64 KiB chunk throws.
            if (output.Length + count > SelectedFolderSyncTransport.MaximumVaultBytes)
            {
                throw new System.IO.IOException("The WebDAV response exceeds the 50 MiB limit.");
            }
            output.Write(buffer, 0, count);
        }
        if (output.Length == 0)
        {
            throw new System.IO.IOException("The WebDAV response is empty.");
        }
        // The decoder is set to throw on invalid bytes, so malformed UTF-8 raises an exception
        // instead of being replaced. A leading BOM is kept as U+FEFF.
        return new System.Text.UTF8Encoding(false, true).GetString(output.ToArray());
    }

    private static string StrongVersion(System.Net.Http.HttpResponseMessage response) =>
        AssertStrongVersion(ResponseVersion(response) ?? "");

    private static string? ResponseVersion(System.Net.Http.HttpResponseMessage response) =>
        response.Headers.TryGetValues("ETag", out var values) ? values.FirstOrDefault() : null;

    /// <summary>
    /// Accepts 1 to 512 characters that parse as a non-weak entity tag other than "*" and contain
    /// no control characters, and returns the parsed tag's text. For example, "W/\"a\"" is rejected
    /// and "\"a\"" is returned.
    /// </summary>
    internal static string AssertStrongVersion(string version)
    {
        if (version.Length is 0 or > 512 ||
            !System.Net.Http.Headers.EntityTagHeaderValue.TryParse(version, out var tag) ||
            tag.IsWeak ||
            tag.Tag == "*" ||
            version.Any(character => character <= 31 || character == 127))
        {
            throw new InvalidOperationException("The sync backend did not provide a bounded strong object validator.");
        }
        return tag.ToString();
    }
}
