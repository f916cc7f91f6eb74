using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace WelleZo;

/// <summary>
/// Primary action on the left, destructive/secondary action on the right when
/// space permits; resize-sensitive actions stack in a stable order.
/// </summary>
public sealed class ResponsiveActionRowPanel : Panel
{
    /// <summary>Horizontal distance between actions when both fit side by side.</summary>
    public double InlineGap { get; set; } = 14d;

    /// <summary>Vertical distance between actions when the row stacks.</summary>
    public double StackedGap { get; set; } = 10d;

    /// <summary>Available-width threshold below which two actions stack.</summary>
    public double StackBelowWidth { get; set; } = 520d;

    /// <summary>When stacked, expands the second action to the panel width.</summary>
    public bool StretchActionsWhenStacked { get; set; }

    protected override Size MeasureOverride(Size availableSize)
    {
        // With no children the panel takes no space.
        if (Children.Count == 0) return default;
        var bounded = !double.IsInfinity(availableSize.Width);
        // Under an unbounded width the children are measured against double.MaxValue, and the
        // reported width follows their desired widths.
        double availableWidth = bounded ? Math.Max(0d, availableSize.Width) : double.MaxValue;

        var primary = Children[0];
        if (Children.Count == 1)
        {
            primary.Measure(new Size((float)availableWidth, float.PositiveInfinity));
            return bounded ? new Size((float)availableWidth, primary.DesiredSize.Height) : primary.DesiredSize;
        }

        var alternate = Children[1];
        // Stacking is decided here under a bounded width; an unbounded measure decides it below
        // from the inline width.
        if (bounded && availableWidth < StackBelowWidth)
        {
            primary.Measure(new Size((float)availableWidth, float.PositiveInfinity));
            alternate.Measure(new Size((float)availableWidth, float.PositiveInfinity));
            return new Size(
                (float)availableWidth,
                primary.DesiredSize.Height + (float)StackedGap + alternate.DesiredSize.Height);
        }

        // Reserve the alternate's content first, then give the remainder to primary content.
        alternate.Measure(new Size((float)availableWidth, float.PositiveInfinity));
        // Example: at 600 wide with an alternate wanting 200, the primary is measured at 600 − 200
        // − 14 = 386. The primary's width never goes below 0.
        double alternateReserved = Math.Min(alternate.DesiredSize.Width, availableWidth);
        double primaryWidth = Math.Max(0d, availableWidth - alternateReserved - InlineGap);
        primary.Measure(new Size((float)primaryWidth, float.PositiveInfinity));

        double width = bounded
            ? availableWidth
            : primary.DesiredSize.Width + InlineGap + alternate.DesiredSize.Width;
        // An unbounded inline row narrower than the threshold is arranged stacked.
        if (!bounded && width < StackBelowWidth)
            return new Size(
                (float)Math.Max(primary.DesiredSize.Width, alternate.DesiredSize.Width),
                primary.DesiredSize.Height + (float)StackedGap + alternate.DesiredSize.Height);
        return new Size(
            (float)width,
            Math.Max(primary.DesiredSize.Height, alternate.DesiredSize.Height));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Children.Count == 0) return finalSize;
        double width = Math.Max(0d, finalSize.Width);
        var primary = Children[0];
        if (Children.Count == 1)
        {
            primary.Arrange(new Rect(0d, 0d, (float)width, primary.DesiredSize.Height));
            return finalSize;
        }

        var alternate = Children[1];
        // Arrange decides again from finalSize alone, so its stacking choice can differ from the
        // one made in measure.
        if (width < StackBelowWidth)
        {
            primary.Arrange(new Rect(0d, 0d, (float)width, primary.DesiredSize.Height));
            // Stretching affects only the alternate. When stacked, the primary always gets the
            // full width.
            double alternateWidth = StretchActionsWhenStacked
                ? width
                : Math.Min(alternate.DesiredSize.Width, width);
            alternate.Arrange(new Rect(
                0d,
                primary.DesiredSize.Height + (float)StackedGap,
                (float)alternateWidth,
                alternate.DesiredSize.Height));
            return finalSize;
        }

        double alternateReserved = Math.Min(alternate.DesiredSize.Width, width);
        double primaryWidth = Math.Max(0d, width - alternateReserved - InlineGap);
        primary.Arrange(new Rect(0d, 0d, (float)primaryWidth, primary.DesiredSize.Height));
        // The alternate is right-aligned, and it is not clipped to the primary's extent.
        alternate.Arrange(new Rect(width - alternateReserved, 0d, (float)alternateReserved, alternate.DesiredSize.Height));
        return finalSize;
    }
}
