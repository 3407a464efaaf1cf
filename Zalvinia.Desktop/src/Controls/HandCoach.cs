/*
 * Renders a pair of hands from one left-hand image, mirroring it for the right, and overlays
 * finger highlights and numbered badges chosen from the current hint. Everything is laid out in a
 * fixed design space that is two hand widths plus a 140-unit gap wide and 1530 units tall, then
 * scaled uniformly and centred. Each hand is drawn inside its own translate. The right hand gets
 * an extra mirror, which is popped before its badges and caption are drawn.
 */
namespace Zalvinia.Desktop.Controls;

using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Zalvinia.Application;

/// <summary>
/// Draws both hands for every keystroke and marks the fingers to use with
/// numbered badges: violet for the target finger, teal for the Shift finger,
/// gold when both hands take part.
/// </summary>
public sealed class HandCoach : FrameworkElement
{
    public static readonly DependencyProperty HintProperty = DependencyProperty.Register(
        nameof(Hint), typeof(KeyGuidance), typeof(HandCoach),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    private readonly BitmapImage hand = new(new Uri("pack://application:,,,/Assets/HandLeft.png"));

    public KeyGuidance? Hint { get => (KeyGuidance?)GetValue(HintProperty); set => SetValue(HintProperty, value); }

    public HandCoach()
    {
        MinHeight = 245;
        MaxHeight = 340;
        Focusable = false;
    }

    protected override void OnRender(DrawingContext dc)
    {
        const double w = HandArtwork.Width * 2 + 140, h = 1530;
        // The smaller ratio keeps the whole design space visible; a zero-sized element yields 0,
        // and nothing is drawn.
        double scale = Math.Min(ActualWidth / w, ActualHeight / h);
        if (scale <= 0) return;

        // The offsets centre the scaled design space by splitting the leftover width or height
        // evenly on both sides.
        dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, (ActualWidth - w * scale) / 2, (ActualHeight - h * scale) / 2));

        // Fades the bottom quarter of each hand image to transparent.
        var fade = new LinearGradientBrush
        {
            StartPoint = new(0, 0), EndPoint = new(0, 1),
            GradientStops = [new(Colors.Black, 0), new(Colors.Black, .75), new(Colors.Transparent, 1)]
        };
        // Serves as an opacity mask so finger highlights show only where the hand image is opaque;
        // the absolute viewport aligns it with the drawn image.
        var artwork = new ImageBrush(hand)
        {
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new(0, 0, HandArtwork.Width, HandArtwork.Height),
            Stretch = Stretch.Fill
        };
        Brush labelBrush = TryFindResource("MutedBrush") as Brush ?? Brushes.Gray;

        for (int side = 0; side < 2; side++)
        {
            bool right = side == 1;
            string label = right ? "Right" : "Left";
            dc.PushTransform(new TranslateTransform(side * (HandArtwork.Width + 140), 0));
            // Mirrors horizontally about the image width so the left-hand artwork reads as a right
            // hand within the same slot.
            if (right) dc.PushTransform(new MatrixTransform(-1, 0, 0, 1, HandArtwork.Width, 0));

            dc.PushOpacityMask(fade);
            dc.DrawImage(hand, new(0, 0, HandArtwork.Width, HandArtwork.Height));
            dc.Pop();

            var highlights = new List<(int Finger, Color Color)>();
            // A two-handed key highlights finger index 4 on both sides in place of the
            // target-finger highlight; the Shift finger, index 0, is added independently.
            if (Hint?.Hand == "Both") highlights.Add((4, Color.FromRgb(206, 155, 62)));
            else if (Hint?.Hand == label) highlights.Add((Hint.Finger, Color.FromRgb(115, 88, 220)));
            if (Hint?.ShiftHand == label) highlights.Add((0, Color.FromRgb(47, 151, 129)));

            foreach ((int finger, Color color) in highlights)
            {
                Geometry geometry = Geometry.Parse(HandArtwork.Fingers[finger].Mask);

                dc.PushOpacityMask(artwork);
                dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(65, color.R, color.G, color.B)),
                    new(new SolidColorBrush(Color.FromArgb(185, color.R, color.G, color.B)), 7), geometry);
                dc.Pop();
            }

            // Badges are drawn after the mirror is popped, so their X is flipped by hand and the
            // digits are not reversed.
            if (right) dc.Pop();

            foreach ((int finger, Color color) in highlights)
            {
                FingerArtwork fingerArtwork = HandArtwork.Fingers[finger];
                Point p = new(right ? HandArtwork.Width - fingerArtwork.X : fingerArtwork.X, fingerArtwork.Y);
                var badge = new SolidColorBrush(color);
                dc.DrawEllipse(null, new(badge, 6) { DashStyle = DashStyles.Dash }, p, 76, 76);
                dc.DrawEllipse(badge, new(Brushes.White, 5), p, 44, 44);
                // The badge number is the zero-based finger index plus one.
                var number = new FormattedText(
                    (finger + 1).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new("Segoe UI Semibold"), 51, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                dc.DrawText(number, new(p.X - number.Width / 2, p.Y - number.Height / 2));
            }

            var caption = new FormattedText(label.ToUpperInvariant() + " HAND", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new("Segoe UI"), 39, labelBrush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(caption, new((HandArtwork.Width - caption.Width) / 2, 1460));
            dc.Pop();
        }

        dc.Pop();
    }
}
