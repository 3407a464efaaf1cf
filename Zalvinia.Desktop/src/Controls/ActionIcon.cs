/*
 * Renders a catalog icon scaled from a 24-unit design square to the element's smaller side. It
 * draws the accent geometry as a faint fill, then each stroke path with a rounded pen, both in the
 * inherited foreground brush.
 */
namespace Zalvinia.Desktop.Controls;

using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Zalvinia.Application;

/// <summary>
/// Vector affordance for commands and actions. Each catalog icon is drawn
/// duotone: a translucent accent fill beneath round-capped stroked paths.
/// </summary>
public sealed class ActionIcon : FrameworkElement
{
    public static readonly DependencyProperty GlyphProperty = DependencyProperty.Register(
        nameof(Glyph), typeof(string), typeof(ActionIcon),
        new FrameworkPropertyMetadata("grid", FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(
        typeof(ActionIcon),
        new FrameworkPropertyMetadata(Brushes.MediumPurple, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));

    public string Glyph { get => (string)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    public ActionIcon()
    {
        Width = Height = 19;
        Focusable = false;
    }

    protected override void OnRender(DrawingContext dc)
    {
        IconDefinition icon = IconCatalog.Get(Glyph);
        // A 19×19 element gives 19/24 ≈ 0.79, so the fill, the strokes and the pen width all
        // shrink by the same factor.
        double factor = Math.Min(ActualWidth, ActualHeight) / 24d;

        dc.PushTransform(new ScaleTransform(factor, factor));
        // Only the accent fill is drawn at 13% opacity; popping it before the strokes keeps them
        // fully opaque.
        dc.PushOpacity(0.13);
        dc.DrawGeometry(Foreground, null, Geometry.Parse(icon.Accent));
        dc.Pop();

        Pen line = new(Foreground, 1.65)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        foreach (string definition in icon.Paths)
        {
            dc.DrawGeometry(null, line, Geometry.Parse(definition));
        }
        // Pops the scale transform pushed at the start.
        dc.Pop();
    }
}
