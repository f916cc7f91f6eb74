/*
 * Immutable snapshot of an item editor's form: single fields are raw text, multi-line inputs are
 * arrays of lines, and the optional trailing lists carry structured URL, TOTP and custom-field
 * entries.
 */
namespace WelleZo;

internal sealed record ItemEditInput(
    string Id,
    string Name,
    string Type,
    string Username,
    string Password,
    string Url,
    string PrimaryUrlMatchMode,
    string[] AdditionalUrlLines,
    string[] CustomFieldLines,
    string[] TypeFieldLines,
    string Notes,
    string[] Tags,
    string FolderId,
    bool Favorite,
    string TotpUri,
    string[] AdditionalTotpLines,
    bool ClearTotp,
    string ExpiresAt,
    string ReminderAt,
    string[] RelatedItemIds,
    VaultUrlEditorItem[]? Urls = null,
    VaultTotpEditorItem[]? TotpConfigs = null,
    VaultCustomFieldEditorItem[]? CustomFields = null);
