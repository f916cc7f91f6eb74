/*
 * Immutable record holding folder edit fields; Icon defaults to null when omitted.
 */
namespace WelleZo;

internal sealed record FolderEditInput(string Id, string Name, string ParentId, string Icon = null);
