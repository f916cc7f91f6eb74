namespace WelleZo;

/// <summary>
/// Shared serialization helpers, imported by MainWindow with <c>using static</c>. The window
/// calls none of them unqualified yet, so the class holds no members.
/// </summary>
internal static class Serialization
{
}
