/*
 * Filter chip model whose brush properties switch between two colour sets depending on IsSelected,
 * so bindings restyle the chip from that flag alone.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
namespace WelleZo
{
    internal sealed record SecurityFilterOption(
        string Type, string Label, bool IsSelected = false)
    {
        /// <summary>
        /// Each read builds a new brush; background and border share one colour in either state, so
        /// the border blends into the fill.
        /// </summary>
        public Brush Background => new SolidColorBrush(IsSelected
            ? Color.FromArgb(255, 59, 130, 246) : Color.FromArgb(255, 51, 65, 85));
        public Brush BorderBrush => new SolidColorBrush(IsSelected
            ? Color.FromArgb(255, 59, 130, 246) : Color.FromArgb(255, 51, 65, 85));
        public Brush Foreground => new SolidColorBrush(IsSelected
            ? Color.FromArgb(255, 255, 255, 255) : Color.FromArgb(255, 203, 213, 225));
    }
}
