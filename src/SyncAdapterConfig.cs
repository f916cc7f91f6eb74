/*
 * Holds one sync adapter's settings as an immutable record: five positional values that every
 * instance must supply, plus optional init-only properties that stay null unless set in an object
 * initializer or a with-expression.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelleZo;

internal sealed record SyncAdapterConfig(
    int ProtocolVersion,
    string Id,
    string Kind,
    string DisplayName,
    bool Enabled)
{
    public string? Endpoint { get; init; }
    public string? Username { get; init; }
    public string? Password { get; init; }
    public string? Region { get; init; }
    public string? Bucket { get; init; }
    public string? ObjectKey { get; init; }
    public string? AccessKeyId { get; init; }
    public string? SecretAccessKey { get; init; }
    public string? SessionToken { get; init; }
    public string? NamespaceId { get; init; }
    public string? Capability { get; init; }
}
