namespace WelleZo;

/// <summary>
/// The answer of every bridge call. A default envelope has Ok false; a failed one carries Error.
/// The result sits in the property named for what the call returns, typed by T.
/// </summary>
internal sealed record CoreEnvelope<T>
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public T? Item { get; init; }
    public T? Items { get; init; }
    public T? Summary { get; init; }
    public T? Inspection { get; init; }
    public T? Enrollment { get; init; }
    public T? EnrollmentRequest { get; init; }
    public T? EnrollmentReview { get; init; }
    public T? Devices { get; init; }
    public T? Passkeys { get; init; }
    public T? Settings { get; init; }
    public T? Review { get; init; }
    public T? Resolution { get; init; }
    public T? Folders { get; init; }
    public T? Tags { get; init; }
    public T? Attachment { get; init; }
    public T? Metrics { get; init; }
    public T? Issues { get; init; }
    public T? Generator { get; init; }
    public T? Keyfile { get; init; }
    public T? Import { get; init; }
    public T? Code { get; init; }
    public T? Fingerprint { get; init; }
    public T? Password { get; init; }
    public T? SaveToken { get; init; }
    public T? VaultJson { get; init; }
}
