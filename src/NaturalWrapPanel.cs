using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace WelleZo;

/// <summary>
/// Children at their natural size, left to right, wrapping onto a new line when the next one no
/// longer fits the width; each line is as tall as its tallest child.
/// </summary>
public sealed class NaturalWrapPanel : Panel
{
    public double HorizontalSpacing { get; set; }

    public double VerticalSpacing { get; set; }

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (var child in Children) child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
        return Layout(availableSize.Width, arrange: false);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Layout(finalSize.Width, arrange: true);
        return finalSize;
    }

    /// <summary>
    /// Places the children line by line and returns the size they take; with arrange false
    /// nothing is placed.
    /// </summary>
    private Size Layout(double width, bool arrange)
    {
        double x = 0, y = 0, lineHeight = 0, usedWidth = 0;
        foreach (var child in Children)
        {
            var size = child.DesiredSize;
            // A child that does not fit starts a new line, unless it is the first on its line.
            if (x > 0 && x + size.Width > width)
            {
                y += lineHeight + VerticalSpacing;
                x = lineHeight = 0;
            }
            if (arrange) child.Arrange(new Rect(x, y, size.Width, size.Height));
            usedWidth = Math.Max(usedWidth, x + size.Width);
            lineHeight = Math.Max(lineHeight, size.Height);
            x += size.Width + HorizontalSpacing;
        }
        return new Size(usedWidth, y + lineHeight);
    }
}
