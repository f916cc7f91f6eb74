/*
 * Syncs one encrypted vault over HTTP with a relay, at a URL built from the endpoint and a
 * namespace id. Each request carries the capability under a custom Authorization scheme. Reads map
 * 404 to a missing result, and otherwise return the body, its ETag as the version and the
 * inspected descriptor. Writes are conditional PUTs followed by a fresh read that must return the
 * exact text and content hash. RequestAsync rejects redirects, and responses whose request URI
 * differs from the object URL, so the capability is sent only to that URL.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace WelleZo;

internal sealed class RelayWindowsSyncTransport : IWindowsSyncTransport, IDisposable
{
    private readonly string vaultId;
    private readonly Uri objectUrl;
    private readonly string authorization;
    private readonly HttpClient client;

    /// <summary>
    /// The minimum lengths, 22 and 43, are the base64url lengths of CreateGrant's 16- and 32-byte
    /// values.
    /// </summary>
    public RelayWindowsSyncTransport(string vaultId, string kind, string endpoint, string namespaceId, string capability, HttpMessageHandler? handler = null)
    {
        this.vaultId = vaultId;
        if (!Regex.IsMatch(namespaceId, "^[A-Za-z0-9_-]{22,128}$")) throw new InvalidOperationException("The relay namespace identifier is invalid.");
        if (!Regex.IsMatch(capability, "^[A-Za-z0-9_-]{43,128}$")) throw new InvalidOperationException("The relay capability is invalid.");
        objectUrl = BuildObjectUrl(endpoint, namespaceId, kind);
        authorization = "PassaryRelay " + capability;
        // The default handler disables redirects and cookies; a supplied handler is used as given
        // and is disposed together with the client.
        if (handler is null) handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        client = new HttpClient(handler, true) { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// 16 random bytes encode to 22 characters and 32 bytes to 43, matching the constructor's lower
    /// bounds.
    /// </summary>
    public static (string NamespaceId, string Capability) CreateGrant() =>
        (Base64Url(RandomNumberGenerator.GetBytes(16)), Base64Url(RandomNumberGenerator.GetBytes(32)));

    public async Task<SelectedFolderReadResult> ReadAsync(CancellationToken cancellationToken = default)
    {
        using var response = await RequestAsync(HttpMethod.Get, null, null, cancellationToken);
        // 404 means no vault has been stored in this namespace yet.
        if (response.StatusCode == HttpStatusCode.NotFound) return SelectedFolderReadResult.Missing();
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"The opaque relay read failed with HTTP {(int)response.StatusCode}.");
        // The version comes from the ETag and must pass AssertStrongVersion before the body is
        // read.
        var version = WebDavWindowsSyncTransport.AssertStrongVersion(ResponseVersion(response) ?? "");
        var outer = await WebDavWindowsSyncTransport.ReadBoundedTextAsync(response, cancellationToken);
        return SelectedFolderReadResult.Found(new SelectedFolderRemoteObject(
            outer,
            version,
            SelectedFolderSyncTransport.InspectEncryptedVault(outer, vaultId)));
    }

    public async Task<SelectedFolderRemoteObject> WriteAsync(string encryptedVault, string expectedVersion, CancellationToken cancellationToken = default)
    {
        // The descriptor is computed before sending; its ContentHash is compared with the
        // readback.
        var descriptor = SelectedFolderSyncTransport.InspectEncryptedVault(encryptedVault, vaultId);
        using var response = await RequestAsync(HttpMethod.Put, encryptedVault, expectedVersion, cancellationToken);
        // 409 or 412 means the stored version no longer matches, and the exception carries the
        // server's current ETag if one was sent.
        if (response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.PreconditionFailed)
            throw new SyncPreconditionException("The opaque relay object changed before the conditional write.", expectedVersion, ResponseVersion(response));
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"The opaque relay write failed with HTTP {(int)response.StatusCode}.");
        // A separate GET confirms what the relay now stores, so a concurrent write between PUT and
        // GET shows up as a mismatch.
        var verified = await ReadAsync(cancellationToken);
        if (verified.Object is null || verified.Object.EncryptedVault != encryptedVault ||
            verified.Object.Descriptor.ContentHash != descriptor.ContentHash)
            throw new SyncPreconditionException("The opaque relay object changed before exact readback verification.", expectedVersion, verified.Object?.Version);
        return verified.Object;
    }

    public void Dispose() => client.Dispose();

    private async Task<HttpResponseMessage> RequestAsync(HttpMethod method, string? payload, string? expectedVersion, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, objectUrl);
        request.Headers.TryAddWithoutValidation("Accept", "application/vnd.passary.vault+json");
        request.Headers.TryAddWithoutValidation("Authorization", authorization);
        request.Headers.TryAddWithoutValidation("Cache-Control", "no-store");
        request.Headers.TryAddWithoutValidation("Passary-Relay-Version", "1");
        if (method == HttpMethod.Put)
        {
            request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(payload ?? ""));
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.passary.vault+json");
            // With no expected version the PUT uses If-None-Match: *, creating only when absent;
            // otherwise If-Match requires the given strong version.
            request.Headers.TryAddWithoutValidation(expectedVersion is null ? "If-None-Match" : "If-Match",
                expectedVersion is null ? "*" : WebDavWindowsSyncTransport.AssertStrongVersion(expectedVersion));
        }
        // ResponseHeadersRead returns once headers arrive, so callers read the body afterwards and
        // must dispose the response.
        var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // Any 3xx is refused and disposed, even when a supplied handler would not follow it.
        if ((int)response.StatusCode is >= 300 and < 400)
        {
            response.Dispose();
            throw new HttpRequestException("The opaque relay attempted a redirect; the capability was not forwarded.");
        }
        // The request URI on the response must still equal objectUrl.
        if (response.RequestMessage?.RequestUri is null || !Equals(response.RequestMessage.RequestUri, objectUrl))
        {
            response.Dispose();
            throw new HttpRequestException("The opaque relay response came from a different endpoint.");
        }
        return response;
    }

    private static Uri BuildObjectUrl(string value, string namespaceId, string kind)
    {
        // The endpoint must be absolute and have no user info, query or fragment.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment) || !string.IsNullOrEmpty(uri.Query))
            throw new InvalidOperationException("Enter a valid relay endpoint URL.");
        var loopback = uri.IsLoopback;
        // HTTPS is required; plain HTTP is accepted only for kind "self-hosted-relay" on a
        // loopback host.
        if (uri.Scheme != Uri.UriSchemeHttps && !(kind == "self-hosted-relay" && uri.Scheme == Uri.UriSchemeHttp && loopback))
            throw new InvalidOperationException("Relay endpoints require HTTPS; HTTP is allowed only for loopback self-hosted testing.");
        // A trailing slash is trimmed first, so a base path "/base/" becomes
        // "/base/namespaces/{namespaceId}/vault".
        return new UriBuilder(uri) { Path = uri.AbsolutePath.TrimEnd('/') + "/namespaces/" + namespaceId + "/vault" }.Uri;
    }

    /// <summary>
    /// Base64url without padding: '+' becomes '-' and '/' becomes '_'.
    /// </summary>
    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Takes the first ETag value, or null when the header is absent.
    /// </summary>
    private static string? ResponseVersion(HttpResponseMessage response) => response.Headers.TryGetValues("ETag", out var values) ? values.FirstOrDefault() : null;
}
