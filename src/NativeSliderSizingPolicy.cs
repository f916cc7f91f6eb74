namespace WelleZo;

/// <summary>
/// Sizing of the window's native sliders. MainWindow names its SemanticMode through a using alias
/// (SliderSemanticMode); nothing reads its values yet.
/// </summary>
internal static class NativeSliderSizingPolicy
{
    /// <summary>What a slider's value means, which decides how it is sized.</summary>
    internal enum SemanticMode
    {
    }
}
