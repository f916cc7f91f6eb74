/*
 * Records for a generated keyfile and for previews of collection fields.
 */
namespace WelleZo;

internal sealed record GeneratedKeyfile(
    string Filename,
    string BytesBase64,
    string Fingerprint);

internal sealed record CollectionFieldPreview(
    string Label,
    string DisplayValue,
    bool Concealed)
{
    /// <summary>
    /// Concealed takes priority over the value; a blank or whitespace value shows a dash, so label
    /// "Pin" with value " " gives "Pin: —".
    /// </summary>
    public string Display => Label + ": " + (Concealed
        ? "Concealed"
        : string.IsNullOrWhiteSpace(DisplayValue) ? "—" : DisplayValue);
}
