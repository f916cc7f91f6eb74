/*
 * Stores and fetches one encrypted vault as a single object in an S3-compatible bucket over HTTPS,
 * signing each request with hand-built AWS Signature Version 4 headers. The constructor checks the
 * credentials and builds the object URL once. ReadAsync and WriteAsync both go through
 * RequestAsync, which signs with SignHeaders using the injected clock, sends the request, and
 * rejects redirects or responses for another URL. Reads return the body, its ETag as a strong
 * version and the vault descriptor. Writes are conditional on that version, or on the object being
 * absent, and then read the object back to confirm what was stored.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace WelleZo;

internal sealed class S3WindowsSyncTransport : IWindowsSyncTransport, IDisposable
{
    private readonly string vaultId;
    private readonly Uri objectUrl;
    private readonly string region;
    private readonly string accessKeyId;
    private readonly string secretAccessKey;
    private readonly string? sessionToken;
    private readonly System.Net.Http.HttpClient client;
    /// <summary>
    /// Clock read once per request for x-amz-date and the credential scope; passing a fixed clock
    /// makes signatures reproducible.
    /// </summary>
    private readonly Func<DateTimeOffset> now;

    public S3WindowsSyncTransport(string vaultId, string endpoint, string region, string bucket, string objectKey, string accessKeyId, string secretAccessKey, string? sessionToken, System.Net.Http.HttpMessageHandler? handler = null, Func<DateTimeOffset>? now = null)
    {
        this.vaultId = vaultId;
        objectUrl = BuildObjectUrl(endpoint, bucket, objectKey);
        this.region = Required(region, 128, "S3 region");
        this.accessKeyId = Required(accessKeyId, 256, "S3 access key ID");
        this.secretAccessKey = Required(secretAccessKey, 1024, "S3 secret access key");
        // An empty token is treated as absent, so no x-amz-security-token header is signed or
        // sent.
        this.sessionToken = string.IsNullOrEmpty(sessionToken) ? null : Required(sessionToken, 4096, "S3 session token");
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        // Auto-redirects and cookies are off on the default handler, and RequestAsync also refuses
        // any 3xx. Passing true makes the client own the handler, including one supplied by the
        // caller, so Dispose releases both.
        client = new System.Net.Http.HttpClient(handler ?? new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }, true) { Timeout = TimeSpan.FromSeconds(30) };
    }

    public async System.Threading.Tasks.Task<SelectedFolderReadResult> ReadAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        // A GET is signed with an empty payload, so x-amz-content-sha256 is the SHA-256 of the
        // empty string. Accept and Cache-Control are among the signed headers.
        using var response = await RequestAsync(System.Net.Http.HttpMethod.Get, "", new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Accept"] = "application/vnd.tornerio.vault+json",
            ["Cache-Control"] = "no-store",
        }, cancellationToken);
        // A 404 means the vault has not been written yet, so it is reported as Missing rather than
        // as an error.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return SelectedFolderReadResult.Missing();
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new System.Net.Http.HttpRequestException($"The S3 read failed with HTTP {(int)response.StatusCode}.");
        }
        // A missing ETag becomes "", which AssertStrongVersion rejects, so a successful read
        // without a strong ETag throws before the body is downloaded.
        var version = WebDavWindowsSyncTransport.AssertStrongVersion(ResponseVersion(response) ?? "");
        var content = await WebDavWindowsSyncTransport.ReadBoundedTextAsync(response, cancellationToken);
        var descriptor = SelectedFolderSyncTransport.InspectEncryptedVault(content, vaultId);
        return SelectedFolderReadResult.Found(new SelectedFolderRemoteObject(content, version, descriptor));
    }

    public async System.Threading.Tasks.Task<SelectedFolderRemoteObject> WriteAsync(string encryptedVault, string? expectedVersion, System.Threading.CancellationToken cancellationToken = default)
    {
        // The descriptor is taken from the local text before upload so that its ContentHash can be
        // compared with the readback.
        var descriptor = SelectedFolderSyncTransport.InspectEncryptedVault(encryptedVault, vaultId);
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Cache-Control"] = "no-store",
            ["Content-Type"] = "application/vnd.tornerio.vault+json",
            [expectedVersion is null ? "If-None-Match" : "If-Match"] = expectedVersion is null ? "*" : WebDavWindowsSyncTransport.AssertStrongVersion(expectedVersion),
        };
        using var response = await RequestAsync(System.Net.Http.HttpMethod.Put, encryptedVault, headers, cancellationToken);
        // 409 and 412 mean another writer got there first. A 404 with an expected version means
        // the object was deleted after it was read. A 404 on a create-only write falls through to
        // the generic failure.
        if (response.StatusCode is System.Net.HttpStatusCode.Conflict or System.Net.HttpStatusCode.PreconditionFailed ||
            (response.StatusCode == System.Net.HttpStatusCode.NotFound && expectedVersion is not null))
        {
            throw new SyncPreconditionException("The S3 object changed before the conditional write.", expectedVersion, ResponseVersion(response));
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new System.Net.Http.HttpRequestException($"The S3 write failed with HTTP {(int)response.StatusCode}.");
        }
        // The readback is a second signed GET; its ETag becomes the version the caller passes to
        // the next write.
        var remote = (await ReadAsync(cancellationToken)).Object
            ?? throw new System.IO.IOException("The S3 object was missing after a successful write.");
        // String != is an ordinal comparison, so any byte-level difference in the stored text
        // counts as a change by another writer.
        if (remote.EncryptedVault != encryptedVault || remote.Descriptor.ContentHash != descriptor.ContentHash)
        {
            throw new SyncPreconditionException("The S3 object changed before exact readback verification.", expectedVersion, remote.Version);
        }
        return remote;
    }

    public void Dispose() => client.Dispose();

    /// <summary>
    /// Builds a path-style URL from the endpoint path, the bucket and the key. For example,
    /// endpoint path "/base/", bucket "b" and key "a b/c.json" give the path
    /// "/base/b/a%20b/c.json".
    /// </summary>
    internal static Uri BuildObjectUrl(string endpointValue, string bucket, string objectKey)
    {
        if (!Uri.TryCreate(endpointValue, UriKind.Absolute, out var endpoint) || endpoint.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(endpoint.UserInfo) || !string.IsNullOrEmpty(endpoint.Fragment) || !string.IsNullOrEmpty(endpoint.Query))
        {
            throw new InvalidOperationException("S3 requires an HTTPS endpoint without credentials, query parameters, or a fragment.");
        }
        // The bucket must be a single path segment, hence no '/'.
        if (string.IsNullOrEmpty(bucket) || bucket.Length > 255 || bucket.Contains('/') || HasControlCharacters(bucket))
        {
            throw new InvalidOperationException("Enter a valid S3 bucket name.");
        }
        if (string.IsNullOrEmpty(objectKey) || objectKey.Length > 1024 || HasControlCharacters(objectKey))
        {
            throw new InvalidOperationException("Enter a valid S3 object key.");
        }
        // Preserve object-key bytes: dot segments are literal S3 keys, unlike
        // URI path operations. Reject them.
        if (objectKey.Split('/').Any(segment => segment is "." or ".."))
        {
            throw new InvalidOperationException("S3 object keys cannot contain standalone . or .. path segments on this device.");
        }
        // Trimming the slash gives a single separator whether or not the endpoint ends in '/'; a
        // root endpoint yields an empty prefix.
        var prefix = endpoint.AbsolutePath.TrimEnd('/');
        var encodedBucket = AwsEncode(bucket);
        // Each segment is encoded on its own so that '/' remains the separator. Because the path
        // is already in AWS encoding, SignHeaders uses AbsolutePath as the canonical URI without
        // encoding it again.
        var encodedKey = string.Join('/', objectKey.Split('/').Select(AwsEncode));
        return new UriBuilder(endpoint) { Path = $"{prefix}/{encodedBucket}/{encodedKey}" }.Uri;
    }

    /// <summary>
    /// Returns the headers to attach: all lowercase, with x-amz-* and authorization added and host
    /// removed.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> SignHeaders(System.Net.Http.HttpMethod method, Uri url, string region, string accessKeyId, string secretAccessKey, string? sessionToken, IReadOnlyDictionary<string, string> inputHeaders, string payload, DateTimeOffset timestamp)
    {
        // Ordinal sorting yields the byte-ordered header list that both SignedHeaders and the
        // canonical header block require.
        var headers = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var header in inputHeaders)
        {
            // Any caller-supplied Authorization is dropped because the one computed below replaces
            // it. Keys that differ only in case collapse into one entry, and the later value wins.
            if (!header.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase))
            {
                headers[header.Key.ToLowerInvariant()] = CanonicalHeaderValue(header.Value);
            }
        }
        // Produces a 16-character basic ISO 8601 UTC stamp; its first 8 characters are the date
        // used in the scope.
        var amzDate = timestamp.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        var dateStamp = amzDate[..8];
        var payloadHash = Sha256Hex(payload);
        // Host is signed using the authority, which includes any non-default port, but is removed
        // before returning because HttpClient sets Host from the URL itself.
        headers["host"] = url.Authority;
        headers["x-amz-content-sha256"] = payloadHash;
        headers["x-amz-date"] = amzDate;
        if (!string.IsNullOrEmpty(sessionToken))
        {
            headers["x-amz-security-token"] = sessionToken;
        }
        var signedHeaders = string.Join(';', headers.Keys);
        var canonicalHeaders = string.Concat(headers.Select(pair => $"{pair.Key}:{pair.Value}\n"));
        var canonicalRequest = string.Join('\n', method.Method, url.AbsolutePath.Length == 0 ? "/" : url.AbsolutePath, CanonicalQuery(url), canonicalHeaders, signedHeaders, payloadHash);
        var scope = $"{dateStamp}/{region}/s3/aws4_request";
        var stringToSign = string.Join('\n', "AWS4-HMAC-SHA256", amzDate, scope, Sha256Hex(canonicalRequest));
        // Key derivation chain: HMAC("AWS4"+secret, date), then the region, then "s3", then
        // "aws4_request". The resulting signing key is applied to stringToSign, and the result is
        // lowercase hex.
        var signature = Convert.ToHexStringLower(Hmac(Hmac(Hmac(Hmac(Hmac(Encoding.UTF8.GetBytes("AWS4" + secretAccessKey), dateStamp), region), "s3"), "aws4_request"), stringToSign));
        // Authorization is added after signing, so it is not part of SignedHeaders.
        headers["authorization"] = "AWS4-HMAC-SHA256 " + $"Credential={accessKeyId}/{scope},SignedHeaders={signedHeaders},Signature={signature}";
        headers.Remove("host");
        return headers;
    }

    private async System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> RequestAsync(System.Net.Http.HttpMethod method, string payload, IReadOnlyDictionary<string, string> headers, System.Threading.CancellationToken cancellationToken)
    {
        // Each request is signed with a fresh timestamp, and the same objectUrl is used for both
        // the signature and the request, so the signed path matches the one sent.
        var signed = SignHeaders(method, objectUrl, region, accessKeyId, secretAccessKey, sessionToken, headers, payload, now());
        using var request = new System.Net.Http.HttpRequestMessage(method, objectUrl);
        // Only a PUT carries a body, which matches the empty payload hash for a GET.
        if (method == System.Net.Http.HttpMethod.Put)
        {
            request.Content = new System.Net.Http.ByteArrayContent(Encoding.UTF8.GetBytes(payload));
        }
        foreach (var header in signed)
        {
            // Headers that HttpRequestHeaders will not take, such as Content-Type, are moved to
            // the content headers. On a GET there is no content, so such headers are dropped.
            if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
            {
                request.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }
        System.Net.Http.HttpResponseMessage response;
        try
        {
            response = await client.SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
        catch (Exception exception) when (exception is System.Net.Http.HttpRequestException || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            throw new System.Net.Http.HttpRequestException("The S3 request failed before a safe response was received.", exception);
        }
        if ((int)response.StatusCode is >= 300 and < 400)
        {
            response.Dispose();
            throw new System.Net.Http.HttpRequestException("The S3-compatible endpoint attempted a redirect.");
        }
        // The request URI must still equal objectUrl; a handler that rewrote the target causes the
        // response to be refused.
        if (response.RequestMessage?.RequestUri is not { } responseUri || !Equals(responseUri, objectUrl))
        {
            response.Dispose();
            throw new System.Net.Http.HttpRequestException("The S3 response came from a different object endpoint.");
        }
        return response;
    }

    /// <summary>
    /// Takes the first ETag value with its quotes intact, because AssertStrongVersion parses it as
    /// an entity tag.
    /// </summary>
    private static string? ResponseVersion(System.Net.Http.HttpResponseMessage response) =>
        response.Headers.TryGetValues("ETag", out var values) ? values.FirstOrDefault() : null;

    /// <summary>
    /// The maximum is counted in UTF-16 characters, not bytes.
    /// </summary>
    private static string Required(string value, int maximum, string label)
    {
        if (string.IsNullOrEmpty(value) || value.Length > maximum)
        {
            throw new InvalidOperationException(label + " is missing or too long.");
        }
        return value;
    }

    private static bool HasControlCharacters(string value) => value.Any(character => character <= 31 || character == 127);

    /// <summary>
    /// Encodes the UTF-8 bytes, keeping only the unreserved set and writing every other byte as
    /// uppercase %XX. For example, a space becomes "%20" and "é" becomes "%C3%A9". Bytes of 128 or
    /// more never fall in the safe ranges.
    /// </summary>
    private static string AwsEncode(string value)
    {
        var builder = new StringBuilder();
        foreach (var octet in Encoding.UTF8.GetBytes(value))
        {
            var safe = (char)octet is >= 'A' and <= 'Z'
                or >= 'a' and <= 'z'
                or >= '0' and <= '9'
                or '-' or '.' or '_' or '~';
            builder.Append(safe ? ((char)octet).ToString() : $"%{octet:X2}");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Decodes each pair, re-encodes it in AWS form, and sorts by name and then by value. URLs from
    /// BuildObjectUrl have no query, so this returns the empty line.
    /// </summary>
    private static string CanonicalQuery(Uri url)
    {
        if (string.IsNullOrEmpty(url.Query))
        {
            return "";
        }
        return string.Join('&', url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(value => value.Split('=', 2))
            .Select(parts => (Name: AwsEncode(Uri.UnescapeDataString(parts[0])), Value: AwsEncode(Uri.UnescapeDataString(parts.Length > 1 ? parts[1] : ""))))
            .OrderBy(value => value.Name, StringComparer.Ordinal)
            .ThenBy(value => value.Value, StringComparer.Ordinal)
            .Select(value => value.Name + "=" + value.Value));
    }

    /// <summary>
    /// Collapses runs of whitespace and trims the ends, so "  a   b " becomes "a b".
    /// </summary>
    private static string CanonicalHeaderValue(string value) => string.Join(' ', value.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
    private static string Sha256Hex(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    private static byte[] Hmac(byte[] key, string value) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(value));
}
