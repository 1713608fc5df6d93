/*
 * Draws a named vector icon. Setting Kind looks up its path list in IconData.All and parses each
 * path into frozen geometry. OnRender scales the 24-unit path grid to the element's smaller side
 * and fills or strokes each shape with Foreground. Because Foreground is shared with TextElement
 * and inherits, an icon takes the text colour of its container unless it is set directly.
 */
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace IxviNix.Views;

/// <summary>Filled/stroked vector icon from a flat path list.</summary>
public sealed class Icon : FrameworkElement
{
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(string), typeof(Icon),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender, (d, _) => ((Icon)d).Rebuild()));
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(Icon),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));
    /// <summary>
    /// The width is in 24-unit icon space, so it scales with the icon. A value of 2.0 on a 20 px
    /// icon draws strokes about 1.67 px wide.
    /// </summary>
    public static readonly DependencyProperty StrokeWidthProperty =
        DependencyProperty.Register(nameof(StrokeWidth), typeof(double), typeof(Icon),
            new FrameworkPropertyMetadata(2.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public string Kind { get => (string)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    public double StrokeWidth { get => (double)GetValue(StrokeWidthProperty); set => SetValue(StrokeWidthProperty, value); }

    private (Geometry g, bool filled)[] geos = Array.Empty<(Geometry, bool)>();

    public Icon()
    {
        Width = 20; Height = 20;
        IsHitTestVisible = false;
    }

    private void Rebuild()
    {
        // A null or unknown Kind leaves the list empty, so nothing is drawn.
        if (IconData.All.TryGetValue(Kind ?? "", out var defs))
            geos = defs.Select(p =>
            {
                var g = Geometry.Parse(p.d);
                g.Freeze();
                return (g, p.filled);
            }).ToArray();
        else
            geos = Array.Empty<(Geometry, bool)>();
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        // A 20×20 icon gives a scale of 20/24 ≈ 0.833. A non-square icon uses its smaller side and
        // is drawn from the top-left corner.
        double scale = Math.Min(ActualWidth, ActualHeight) / 24.0;
        // Before layout ActualWidth is 0, so the scale is 0 and nothing is drawn.
        if (scale <= 0) return;
        dc.PushTransform(new ScaleTransform(scale, scale));
        var pen = new Pen(Foreground, StrokeWidth)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        foreach (var (g, filled) in geos)
        {
            if (filled) dc.DrawGeometry(Foreground, null, g);
            else dc.DrawGeometry(null, pen, g);
        }
        dc.Pop();
    }
}
