/*
 * Supplies the colors, frozen brushes, fonts, pt-BR money formatting and axis rounding used by the
 * dashboard's charts, and defines the Sparkline control that draws a value series with them.
 * Sparkline reads its Values and Stroke dependency properties in OnRender. It scales the points to
 * its own size, then draws a gradient area, the line and an end dot.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace PdvHibrido.App.Views.Charts;

/// <summary>
/// Shared look for the dashboard's hand-drawn charts: a palette that reads well at arm's
/// length, the app's Muted/ink/border tones, and the small formatting helpers.
/// All returned brushes are frozen - they are cheap DrawingContext fills.
/// </summary>
public static class ChartPalette
{
    /// <summary>The store's orange family first, then contrasting hues.</summary>
    public static readonly Color[] Colors =
    {
        Color.FromRgb(0xE8, 0x59, 0x0C), // brand
        Color.FromRgb(0x1C, 0x7E, 0xD6), // blue
        Color.FromRgb(0x2F, 0x9E, 0x44), // green
        Color.FromRgb(0x84, 0x5E, 0xF7), // violet
        Color.FromRgb(0xF5, 0x9F, 0x00), // amber
        Color.FromRgb(0x0C, 0x8F, 0x8F), // teal
        Color.FromRgb(0xD6, 0x33, 0x6C), // pink
        Color.FromRgb(0x86, 0x8E, 0x96), // gray
    };

    public static readonly Brush Text = Frozen(new SolidColorBrush(Color.FromRgb(0x21, 0x25, 0x29)));
    public static readonly Brush Muted = Frozen(new SolidColorBrush(Color.FromRgb(0x49, 0x50, 0x57)));
    public static readonly Brush Grid = Frozen(new SolidColorBrush(Color.FromRgb(0xEE, 0xF0, 0xF2)));
    public static readonly Brush Track = Frozen(new SolidColorBrush(Color.FromRgb(0xF1, 0xF3, 0xF5)));

    public static readonly Typeface Font = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    public static readonly Typeface FontBold = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    public static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Wraps around the palette, so index 9 gets 9 % 8 = 1 (blue); expects a non-negative index.
    /// Each call builds and freezes a new brush.
    /// </summary>
    public static Brush BrushAt(int index) => Frozen(new SolidColorBrush(Colors[index % Colors.Length]));

    /// <summary>"R$ 1,2 mil" - compact money for chart axes and labels.</summary>
    public static string CompactMoney(decimal value)
    {
        // The thresholds use the absolute value while the sign stays in the printed number, so
        // -2500 gives "R$ -2,5 mil" and 1234 gives "R$ 1,2 mil" (pt-BR decimal comma). Anything
        // under 1000 prints whole, such as "R$ 950".
        decimal abs = Math.Abs(value);
        if (abs >= 1_000_000m) return $"R$ {(value / 1_000_000m).ToString("0.#", Culture)} mi";
        if (abs >= 1000m) return $"R$ {(value / 1000m).ToString("0.#", Culture)} mil";
        return $"R$ {value.ToString("0", Culture)}";
    }

    public static string Money(decimal value) => value.ToString("C2", Culture);

    /// <summary>
    /// After Freeze the object can no longer be changed and can be shared across threads, which is
    /// what lets the static brushes above be reused by every chart.
    /// </summary>
    public static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    /// <summary>
    /// PixelsPerDip comes from the visual's current DPI so the text is laid out at the right size
    /// on scaled displays.
    /// </summary>
    public static FormattedText Format(Visual visual, string text, double size, Brush brush, bool bold = false)
        => new(text, Culture, FlowDirection.LeftToRight,
               bold ? FontBold : Font, size, brush,
               VisualTreeHelper.GetDpi(visual).PixelsPerDip);

    /// <summary>Rounds an axis maximum up to a tidy 1/2/5 x 10^n step.</summary>
    public static double NiceMax(double max)
    {
        // Zero, negative or empty data still gets a usable axis of 1 instead of a log of a
        // non-positive number.
        if (max <= 0) return 1;
        double exp = Math.Pow(10, Math.Floor(Math.Log10(max)));
        // The steps also include 2.5. For example, max = 37 gives exp = 10, and 10, 20 and 25 are
        // too small, so it returns 50. Max = 1000 gives exp = 1000 and returns 1000 unchanged.
        foreach (double step in new[] { 1, 2, 2.5, 5, 10 })
            if (step * exp >= max) return step * exp;
        return 10 * exp;
    }
}

/// <summary>
/// A tiny line chart with a soft area fill - KPI-card trendline.
/// </summary>
public sealed class Sparkline : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes any newly assigned value trigger OnRender. Changing items inside the
    /// same list instance does not, so a new list must be set to redraw.
    /// </summary>
    public static readonly DependencyProperty ValuesProperty =
        DependencyProperty.Register(nameof(Values), typeof(IReadOnlyList<decimal>), typeof(Sparkline),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Color), typeof(Sparkline),
            new FrameworkPropertyMetadata(ChartPalette.Colors[0], FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<decimal>? Values
    {
        get => (IReadOnlyList<decimal>?)GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public Color Stroke
    {
        get => (Color)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        IReadOnlyList<decimal>? values = Values;
        double w = ActualWidth, h = ActualHeight;
        // With fewer than two points there is no line to draw, so only a flat baseline one pixel
        // above the bottom is drawn.
        if (values is null || values.Count < 2 || w <= 0 || h <= 0)
        {
            dc.DrawLine(new Pen(ChartPalette.Grid, 2), new Point(0, h - 1), new Point(w, h - 1));
            return;
        }

        double max = (double)values.Max();
        // The minimum is clamped to 0 so positive series are drawn relative to zero. A range of 0
        // (for example all values 0) is replaced by 1 to avoid dividing by zero.
        double min = Math.Min(0, (double)values.Min());
        double range = max - min <= 0 ? 1 : max - min;

        // X is spread evenly across the width, and Y keeps a 2px margin top and bottom. For [0, 5,
        // 10] at 100x40 this gives (0,38), (50,20), (100,2).
        List<Point> points = values.Select((v, i) => new Point(
            i * w / (values.Count - 1),
            h - 2 - (((double)v - min) / range) * (h - 4))).ToList();

        var area = new StreamGeometry();
        using (StreamGeometryContext ctx = area.Open())
        {
            // The area starts at the bottom-left, runs through every point, drops to the
            // bottom-right and closes back, so the fill sits under the line.
            ctx.BeginFigure(new Point(0, h), isFilled: true, isClosed: true);
            ctx.PolyLineTo(points, isStroked: true, isSmoothJoin: true);
            ctx.LineTo(new Point(w, h), isStroked: true, isSmoothJoin: true);
        }
        // The 90-degree gradient runs from top to bottom, fading the stroke color from 0x40 alpha
        // to fully transparent.
        dc.DrawGeometry(ChartPalette.Frozen(new LinearGradientBrush(
            Color.FromArgb(0x40, Stroke.R, Stroke.G, Stroke.B),
            Color.FromArgb(0x00, Stroke.R, Stroke.G, Stroke.B), 90)), pen: null, area);

        var line = new StreamGeometry();
        using (StreamGeometryContext ctx = line.Open())
        {
            ctx.BeginFigure(points[0], isFilled: false, isClosed: false);
            ctx.PolyLineTo(points.Skip(1).ToList(), isStroked: true, isSmoothJoin: true);
        }
        dc.DrawGeometry(null, new Pen(new SolidColorBrush(Stroke), 1.8) { LineJoin = PenLineJoin.Round }, line);
        // A small dot marks the latest value at the last point.
        dc.DrawEllipse(new SolidColorBrush(Stroke), null, points[^1], 2.5, 2.5);
    }
}
