/*
 * Draws a circular progress indicator directly in OnRender: a filled disc, a full track circle,
 * then an arc whose length follows Value. The four dependency properties are registered with
 * AffectsRender, so setting any of them redraws the control. Each render takes the smaller of the
 * actual width and height, centres the ring in the element, and then draws nothing more, a whole
 * circle or an arc path.
 */
using System.Windows;
using System.Windows.Media;

namespace Belrivel.App.Controls;

/// <summary>
/// Radial progress ring - no XAML and no fancy transforms, just a circle drawn cleanly at
/// any size. 0..100; the arc grows clockwise from the top.
/// </summary>
public sealed class ProtectionRing : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(ProtectionRing),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ArcBrushProperty = DependencyProperty.Register(
        nameof(ArcBrush), typeof(Brush), typeof(ProtectionRing),
        new FrameworkPropertyMetadata(Brushes.Teal, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackBrushProperty = DependencyProperty.Register(
        nameof(TrackBrush), typeof(Brush), typeof(ProtectionRing),
        new FrameworkPropertyMetadata(Brushes.LightGray, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty DiscBrushProperty = DependencyProperty.Register(
        nameof(DiscBrush), typeof(Brush), typeof(ProtectionRing),
        new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>0..100 - how much of the ring is filled.</summary>
    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public Brush ArcBrush { get => (Brush)GetValue(ArcBrushProperty); set => SetValue(ArcBrushProperty, value); }
    public Brush TrackBrush { get => (Brush)GetValue(TrackBrushProperty); set => SetValue(TrackBrushProperty, value); }
    public Brush DiscBrush { get => (Brush)GetValue(DiscBrushProperty); set => SetValue(DiscBrushProperty, value); }

    /// <summary>Ring thickness in DIPs.</summary>
    public double Thickness { get; set; } = 9;

    protected override void OnRender(DrawingContext dc)
    {
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 0) return;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // The stroke centre is pulled in by half the thickness plus one DIP so the pen stays
        // inside the disc; at 100 by 80 with thickness 9, the radius is 40 - 4.5 - 1 = 34.5.
        var radius = size / 2 - Thickness / 2 - 1;

        // disc behind it + track
        dc.DrawEllipse(DiscBrush, null, center, size / 2, size / 2);
        dc.DrawEllipse(null, new Pen(TrackBrush, Thickness), center, radius, radius);

        // Out-of-range values are clamped here rather than when set; at zero or below only the
        // disc and track are drawn.
        var v = Math.Clamp(Value, 0, 100);
        if (v <= 0) return;

        var pen = new Pen(ArcBrush, Thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };

        // full circle
        if (v >= 99.95)
        {
            // Near 100 the arc's end point would land on its start point, so a whole ellipse is
            // drawn instead.
            dc.DrawEllipse(null, pen, center, radius, radius);
            return;
        }

        // Partial ring as an arc geometry (start at the top, clockwise)
        double sweepDeg = v / 100.0 * 360.0;
        var startPt = new Point(center.X, center.Y - radius);
        // Subtracts 90 degrees because angle zero points right and y grows downward; at Value 25
        // the sweep is 90 and the angle 0, so the arc ends level with the centre on the right.
        double rad = (sweepDeg - 90.0) * Math.PI / 180.0;
        var endPt = new Point(center.X + radius * Math.Cos(rad), center.Y + radius * Math.Sin(rad));

        var figure = new PathFigure { StartPoint = startPt, IsClosed = false, IsFilled = false };
        // The large-arc flag makes the arc take the longer way round once the sweep passes 180
        // degrees.
        figure.Segments.Add(new ArcSegment(
            endPt,
            new Size(radius, radius),
            0,
            sweepDeg > 180,
            SweepDirection.Clockwise,
            isStroked: true));
        var geo = new PathGeometry(new[] { figure });
        geo.Freeze();
        dc.DrawGeometry(null, pen, geo);
    }
}
