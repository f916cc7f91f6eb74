/*
 * Holds read-only preview values for several kinds of stored item: notes, cards, identities,
 * licenses, API keys, SSH and Wi-Fi entries, plus custom fields.
 */
namespace WelleZo;

/// <summary>
/// Record equality compares CustomFields by array reference, so two previews whose custom fields
/// match but sit in separate arrays are unequal.
/// </summary>
internal sealed record ItemCollectionPreview(
    string NoteExcerpt,
    string CardholderName,
    string CardBrand,
    string CardLastFour,
    string CardExpiryMonth,
    string CardExpiryYear,
    string IdentityName,
    string IdentityCompany,
    string IdentityContact,
    string IdentityLocation,
    string LicenseProduct,
    string LicenseVersion,
    string LicenseLicensedTo,
    string LicenseLastFour,
    string ApiService,
    string ApiEnvironment,
    string ApiEndpoint,
    string ApiKeyLastFour,
    string SshUsername,
    string SshHostname,
    int? SshPort,
    string SshFingerprint,
    bool SshHasPrivateKey,
    string WifiSsid,
    string WifiSecurity,
    bool WifiHidden,
    CollectionFieldPreview[] CustomFields,
    int CustomFieldCount);
