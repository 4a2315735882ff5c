/*
 * Four WPF elements draw their charts directly into the DrawingContext in OnRender rather than
 * composing child controls. Each chart exposes its data as a dependency property registered with
 * AffectsRender, so setting a new list triggers a repaint. LineChart and ColumnChart also keep a
 * hovered index in a private field. Their mouse handlers update that field and invalidate only
 * when it changes, and OnRender reads it. Text formatting, money strings, colours and brushes come
 * from ChartPalette, which every chart shares.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.App.Views.Charts
{
    /// <summary>Linha de área com eixo Y, rótulos no eixo X e tooltip ao passar o mouse. Com
    /// <see cref="Compare"/> desenha uma segunda série (o lucro) em outra cor.</summary>
    public sealed class LineChart : FrameworkElement
    {
        /// <summary>
        /// Points sets the X positions, the X labels and the range of the hover index;
        /// AffectsRender repaints the chart whenever a new list is assigned.
        /// </summary>
        public static readonly DependencyProperty PointsProperty =
            DependencyProperty.Register(nameof(Points), typeof(IReadOnlyList<SeriesPoint>), typeof(LineChart),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>Segunda série (lucro) — só é desenhada se tiver a mesma quantidade de pontos.</summary>
        public static readonly DependencyProperty CompareProperty =
            DependencyProperty.Register(nameof(Compare), typeof(IReadOnlyList<SeriesPoint>), typeof(LineChart),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public IReadOnlyList<SeriesPoint>? Points
        {
            get => (IReadOnlyList<SeriesPoint>?)GetValue(PointsProperty);
            set => SetValue(PointsProperty, value);
        }

        public IReadOnlyList<SeriesPoint>? Compare
        {
            get => (IReadOnlyList<SeriesPoint>?)GetValue(CompareProperty);
            set => SetValue(CompareProperty, value);
        }

        /// <summary>
        /// Margins in device-independent pixels around the plot area. Left holds the Y-axis money
        /// labels, which are right-aligned 8 px before the plot, and Bottom holds the X labels
        /// placed 6 px below it.
        /// </summary>
        private const double Left = 64, Bottom = 24, Top = 10, Right = 12;
        /// <summary>
        /// Index of the point under the mouse, or -1 when the pointer has left; written by the
        /// mouse handlers and read by OnRender.
        /// </summary>
        private int _hover = -1;

        public LineChart() => Cursor = Cursors.Cross;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var points = Points;
            if (points == null || points.Count == 0) return;
            var plotW = ActualWidth - Left - Right;
            var x = e.GetPosition(this).X - Left;
            // Maps the pointer's X to the nearest point by scaling its fraction of the plot width.
            // With 5 points and plotW 400, x = 150 gives 150/400*4 = 1.5, and Math.Round's default
            // to-even rounding turns that into 2.
            var index = points.Count == 1 ? 0 : (int)Math.Round(x / plotW * (points.Count - 1));
            // A pointer in the left margin yields a negative index, and one past the plot yields
            // too large an index, so both snap to the first or last point.
            index = Math.Clamp(index, 0, points.Count - 1);
            // Redraws only when the pointer crosses to a different point, not on every mouse move.
            if (index != _hover) { _hover = index; InvalidateVisual(); }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = -1;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The transparent fill over the whole element makes it hit-testable everywhere, so
            // mouse events arrive even over empty plot space.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            var points = Points;
            var plotW = ActualWidth - Left - Right;
            var plotH = ActualHeight - Top - Bottom;
            if (points == null || points.Count == 0 || plotW <= Top || plotH <= Top) return;
            // The second series is used only when its count matches Points exactly, because it
            // reuses the same X positions and the same hover index.
            var compare = Compare != null && Compare.Count > 0 && Compare.Count == points.Count ? Compare : null;

            // Eixo Y calculado sobre as duas séries; sempre inclui o zero.
            var values = points.Select(p => (double)p.Value).ToList();
            if (compare != null) values.AddRange(compare.Select(p => (double)p.Value));
            // The axis top is never below zero and goes through NiceMax, while the bottom drops
            // below zero only for negative values. For example, values -50 and 830 give axisMin
            // -50 and axisMax NiceMax(830).
            var axisMax = ChartPalette.NiceMax(Math.Max(0, values.Max()));
            var axisMin = Math.Min(0, values.Min());
            // When the range would be empty or inverted, for example all values zero with NiceMax
            // returning 0, the axis is widened by 1 so Y never divides by zero.
            if (axisMax <= axisMin) axisMax = axisMin + 1;

            var pen = new Pen(ChartPalette.Grid, 1);
            // Five gridlines at 0, 1/4, 1/2, 3/4 and all of the plot height, each labelled with
            // the axis value there. With axisMin 0 and axisMax 1000, the labels read 0, 250, 500,
            // 750 and 1000.
            for (var g = 0; g <= 4; g++)
            {
                var y = Top + plotH - plotH * g / 4.0;
                dc.DrawLine(pen, new Point(Left, y), new Point(Left + plotW, y));
                var label = ChartPalette.Format(this, ChartPalette.CompactMoney((decimal)(axisMin + (axisMax - axisMin) * g / 4)), 11, ChartPalette.Muted);
                dc.DrawText(label, new Point(Left - 8 - label.Width, y - label.Height / 2));
            }

            // X spreads the points evenly from Left to Left + plotW and centres a lone point. Y
            // maps axisMin to the plot bottom and axisMax to Top, because WPF's Y grows downward.
            double X(int i) => points.Count == 1 ? Left + plotW / 2 : Left + plotW * i / (points.Count - 1);
            double Y(decimal v) => Top + plotH - ((double)v - axisMin) / (axisMax - axisMin) * plotH;

            var coordinates = points.Select((p, i) => new Point(X(i), Y(p.Value))).ToList();
            // Thins the X labels to roughly one per 56 px. With 30 points and plotW 560, ten
            // labels fit, so step = ceil(30/10) = 3 and every third label is drawn.
            var step = Math.Max(1, (int)Math.Ceiling(points.Count / Math.Max(1, plotW / 56)));
            for (var i = 0; i < points.Count; i += step)
            {
                var label = ChartPalette.Format(this, points[i].Label, 11, ChartPalette.Muted);
                // Centres the label under its point, clamped so it stays inside the element's
                // width.
                dc.DrawText(label, new Point(Math.Clamp(coordinates[i].X - label.Width / 2, 0, ActualWidth - label.Width), Top + plotH + 6));
            }

            // Sombra por baixo da série e a linha.
            var area = ChartPalette.Colors[0];
            // Closed figure that starts on the baseline under the first point, follows every
            // point, then drops to the baseline under the last point. The gradient at 90 degrees
            // fades from alpha 56 at the top to transparent at the bottom.
            var fill = new StreamGeometry();
            using (var geo = fill.Open())
            {
                geo.BeginFigure(new Point(coordinates[0].X, Top + plotH), true, true);
                geo.PolyLineTo(coordinates, true, true);
                geo.LineTo(new Point(coordinates[^1].X, Top + plotH), true, true);
            }
            dc.DrawGeometry(ChartPalette.Frozen(new LinearGradientBrush(
                Color.FromArgb(56, area.R, area.G, area.B), Color.FromArgb(0, area.R, area.G, area.B), 90)), null, fill);

            var line = new StreamGeometry();
            using (var geo = line.Open())
            {
                // The stroke is a separate open figure, so the shaded area has no outline along
                // its baseline or sides.
                geo.BeginFigure(coordinates[0], false, false);
                geo.PolyLineTo(coordinates.Skip(1).ToList(), true, true);
            }
            var brush = new SolidColorBrush(area);
            dc.DrawGeometry(null, new Pen(brush, 2.2) { LineJoin = PenLineJoin.Round }, line);

            List<Point>? compareCoordinates = null;
            Brush? compareBrush = null;
            if (compare != null)
            {
                // The comparison line reuses the same X and Y mappings, so both series share one
                // axis.
                compareCoordinates = compare.Select((p, i) => new Point(X(i), Y(p.Value))).ToList();
                var compareLine = new StreamGeometry();
                using (var geo = compareLine.Open())
                {
                    geo.BeginFigure(compareCoordinates[0], false, false);
                    geo.PolyLineTo(compareCoordinates.Skip(1).ToList(), true, true);
                }
                compareBrush = new SolidColorBrush(ChartPalette.Colors[2]);
                dc.DrawGeometry(null, new Pen(compareBrush, 2.2) { LineJoin = PenLineJoin.Round }, compareLine);
            }

            // Point markers are drawn only when there are 31 points or fewer.
            if (coordinates.Count <= 31)
                foreach (var point in coordinates)
                    dc.DrawEllipse(Brushes.White, new Pen(brush, 1.6), point, 2.6, 2.6);

            // The range check also covers a _hover value left over from a longer list after Points
            // has been replaced.
            if (_hover >= 0 && _hover < coordinates.Count)
            {
                var point = coordinates[_hover];
                dc.DrawLine(new Pen(ChartPalette.Muted, 1) { DashStyle = DashStyles.Dash },
                    new Point(point.X, Top), new Point(point.X, Top + plotH));
                dc.DrawEllipse(brush, new Pen(Brushes.White, 2), point, 5, 5);
                if (compareCoordinates != null && compareBrush != null)
                    dc.DrawEllipse(compareBrush, new Pen(Brushes.White, 2), compareCoordinates[_hover], 5, 5);

                // Tooltip com data, faturamento e, havendo a segunda série, lucro.
                var date = ChartPalette.Format(this, points[_hover].Label, 11, Brushes.White);
                // Without a second series the tooltip shows just the amount; with one, both lines
                // are labelled.
                var revenueTip = compare == null
                    ? ChartPalette.Money(points[_hover].Value)
                    : "Faturamento " + ChartPalette.Money(points[_hover].Value);
                var revenue = ChartPalette.Format(this, revenueTip, 13, Brushes.White, true);
                var profit = compare == null ? null : ChartPalette.Format(this, "Lucro " + ChartPalette.Money(compare[_hover].Value), 13, Brushes.White, true);
                var width = Math.Max(date.Width, Math.Max(revenue.Width, profit?.Width ?? 0)) + 20;
                var height = date.Height + revenue.Height + (profit?.Height ?? 0) + 14;
                // The tooltip sits 12 px above the higher of the two hovered points (the smaller
                // Y). It is kept inside the top edge and, horizontally, centred on the point and
                // clamped to the width.
                var highest = compareCoordinates == null ? point.Y : Math.Min(point.Y, compareCoordinates[_hover].Y);
                var x = Math.Clamp(point.X - width / 2, 0, Math.Max(0, ActualWidth - width));
                var y = Math.Max(0, highest - height - 12);
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(30, 30, 45)), null, new Rect(x, y, width, height), 6, 6);
                dc.DrawText(date, new Point(x + 10, y + 6));
                dc.DrawText(revenue, new Point(x + 10, y + 6 + date.Height));
                if (profit != null)
                    dc.DrawText(profit, new Point(x + 10, y + 8 + date.Height + revenue.Height));
            }
        }
    }

    /// <summary>Donut com o total no centro.</summary>
    public sealed class DonutChart : FrameworkElement
    {
        /// <summary>
        /// Slice values; only positive entries are drawn.
        /// </summary>
        public static readonly DependencyProperty ItemsProperty =
            DependencyProperty.Register(nameof(Items), typeof(IReadOnlyList<NamedValue>), typeof(DonutChart),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public IReadOnlyList<NamedValue>? Items
        {
            get => (IReadOnlyList<NamedValue>?)GetValue(ItemsProperty);
            set => SetValue(ItemsProperty, value);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The ring fits the smaller dimension and is centred; below 20 px nothing is drawn.
            var size = Math.Min(ActualWidth, ActualHeight);
            if (size <= 20) return;
            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            var outer = size / 2 - 2;
            // Thickness is 26% of the outer radius, at least 14, and radius is the stroke's centre
            // line. For size 200: outer 98, thickness 25.48, radius 85.26.
            var thickness = Math.Max(14, outer * 0.26);
            var radius = outer - thickness / 2;
            var values = (Items ?? Array.Empty<NamedValue>()).Where(x => x.Value > 0).ToList();
            var total = values.Sum(x => x.Value);

            // With no positive total, a plain track ring is drawn, and the total label below still
            // shows.
            if (total <= 0)
            {
                dc.DrawEllipse(null, new Pen(ChartPalette.Track, thickness), center, radius, radius);
            }
            else
            {
                // Slices start at -90 degrees, the top of the ring, and advance clockwise because
                // screen Y points down.
                var angle = -90.0;
                for (var i = 0; i < values.Count; i++)
                {
                    // Example: values 30 and 10 give a total of 40 and sweeps of 270 and 90
                    // degrees.
                    var sweep = (double)(values[i].Value / total) * 360;
                    var pen = new Pen(ChartPalette.BrushAt(i), thickness);
                    // A slice covering the whole circle is drawn as a full ellipse, because an arc
                    // whose start and end coincide renders nothing.
                    if (sweep >= 359.99)
                    {
                        dc.DrawEllipse(null, pen, center, radius, radius);
                    }
                    else
                    {
                        // Pequeno intervalo entre as fatias.
                        var shrink = values.Count > 1 ? Math.Min(1.2, sweep / 4) : 0;
                        dc.DrawGeometry(null, pen, Arc(center, radius, angle + shrink / 2, sweep - shrink));
                    }
                    angle += sweep;
                }
            }

            var center1 = ChartPalette.Format(this, "Total", 11, ChartPalette.Muted);
            // The total's font size follows radius/4 within 12 to 18, and the two centre lines are
            // stacked so the pair is vertically centred.
            var center2 = ChartPalette.Format(this, ChartPalette.CompactMoney(total), Math.Max(12, Math.Min(18, radius / 4)), ChartPalette.Text, true);
            dc.DrawText(center1, new Point(center.X - center1.Width / 2, center.Y - (center1.Height + center2.Height) / 2));
            dc.DrawText(center2, new Point(center.X - center2.Width / 2, center.Y - (center1.Height + center2.Height) / 2 + center1.Height));
        }

        /// <summary>
        /// Builds an open, unfilled arc on a circle of radius r, converting degrees to points with
        /// cos and sin. The large-arc flag is set above 180 degrees so ArcTo takes the long way
        /// round.
        /// </summary>
        private static Geometry Arc(Point c, double r, double startDeg, double sweepDeg)
        {
            Point At(Point p, double radius, double deg) =>
                new(p.X + radius * Math.Cos(deg * Math.PI / 180), p.Y + radius * Math.Sin(deg * Math.PI / 180));
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(At(c, r, startDeg), false, false);
                context.ArcTo(At(c, r, startDeg + sweepDeg), new Size(r, r), 0, sweepDeg > 180, SweepDirection.Clockwise, true, false);
            }

            return geometry;
        }
    }

    /// <summary>Barras horizontais com rótulos à esquerda e valor à direita.</summary>
    public sealed class BarChart : FrameworkElement
    {
        /// <summary>
        /// Rows to list; each bar's length is relative to the largest value.
        /// </summary>
        public static readonly DependencyProperty ItemsProperty =
            DependencyProperty.Register(nameof(Items), typeof(IReadOnlyList<NamedValue>), typeof(BarChart),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public IReadOnlyList<NamedValue>? Items
        {
            get => (IReadOnlyList<NamedValue>?)GetValue(ItemsProperty);
            set => SetValue(ItemsProperty, value);
        }

        protected override void OnRender(DrawingContext dc)
        {
            var items = Items ?? Array.Empty<NamedValue>();
            // Nothing is drawn without items or when the width is under 60 px.
            if (items.Count == 0 || ActualWidth < 60) return;
            var max = items.Max(x => x.Value);
            // Rows are at most 48 px and shrink evenly so that every item fits in the height.
            var rowHeight = Math.Min(48d, ActualHeight / items.Count);
            var fill = ChartPalette.BrushAt(0);

            for (var i = 0; i < items.Count; i++)
            {
                var y = i * rowHeight;
                var value = ChartPalette.Format(this, ChartPalette.Money(items[i].Value), 12, ChartPalette.Text, true);
                var label = ChartPalette.Format(this, $"{i + 1}. {items[i].Name}", 12, ChartPalette.Text);
                // The label gets the width left after the value plus a 12 px gap, limited to one
                // line and trimmed with an ellipsis.
                label.MaxTextWidth = Math.Max(10, ActualWidth - value.Width - 12);
                label.MaxLineCount = 1;
                label.Trimming = TextTrimming.CharacterEllipsis;
                dc.DrawText(label, new Point(0, y + 2));
                dc.DrawText(value, new Point(ActualWidth - value.Width, y + 2));

                // The bar sits under the label, with a full-width track drawn first and the fill
                // on top of it.
                var barTop = y + label.Height + 6;
                const double barHeight = 8;
                dc.DrawRoundedRectangle(ChartPalette.Track, null, new Rect(0, barTop, ActualWidth, barHeight), 4, 4);
                // Example: a value of 250 with max 1000 in a 400 px element gives a 100 px bar. A
                // max of zero or below gives no fill.
                var width = max > 0 ? (double)(items[i].Value / max) * ActualWidth : 0;
                if (width > 0)
                    dc.DrawRoundedRectangle(fill, null, new Rect(0, barTop, Math.Max(barHeight, width), barHeight), 4, 4);
            }
        }
    }

    /// <summary>Barras verticais com categoria no eixo X; mostra valor e número de vendas da barra sob o mouse
    /// ou, sem mouse, da maior barra.</summary>
    public sealed class ColumnChart : FrameworkElement
    {
        /// <summary>
        /// Columns to draw; Secondary is shown in the tooltip as the number of sales.
        /// </summary>
        public static readonly DependencyProperty ItemsProperty =
            DependencyProperty.Register(nameof(Items), typeof(IReadOnlyList<NamedValue>), typeof(ColumnChart),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public IReadOnlyList<NamedValue>? Items
        {
            get => (IReadOnlyList<NamedValue>?)GetValue(ItemsProperty);
            set => SetValue(ItemsProperty, value);
        }

        /// <summary>
        /// Top leaves room for the tooltip above the tallest column, and Bottom for the category
        /// labels.
        /// </summary>
        private const double Bottom = 22, Top = 26;
        private int _hover = -1;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var items = Items;
            if (items == null || items.Count == 0) return;
            // Each item owns an equal slot, and the index is the pointer X divided by the slot
            // width, truncated. At 600 px with 12 items the slots are 50 px, so x = 130 gives
            // index 2.
            var slot = ActualWidth / items.Count;
            var index = Math.Clamp((int)(e.GetPosition(this).X / slot), 0, items.Count - 1);
            if (index != _hover) { _hover = index; InvalidateVisual(); }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = -1;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            var items = Items ?? Array.Empty<NamedValue>();
            var plotH = ActualHeight - Bottom - Top;
            if (items.Count == 0 || plotH <= 10) return;
            var max = (double)items.Max(x => x.Value);
            var slot = ActualWidth / items.Count;
            // The column takes 62% of its slot, at least 3 px, and is centred in it.
            var barWidth = Math.Max(3, slot * 0.62);
            // O pico e a barra sob o mouse ganham a cor cheia, as demais ficam na tonalidade mais clara.
            var peak = max > 0 ? items.ToList().FindIndex(x => (double)x.Value == max) : -1;
            // When slots are narrower than 22 px, only every third category label is drawn.
            var step = slot < Bottom ? 3 : 1;
            dc.DrawLine(new Pen(ChartPalette.Grid, 1), new Point(0, Top + plotH), new Point(ActualWidth, Top + plotH));
            var cream = ChartPalette.Frozen(new SolidColorBrush(Color.FromRgb(255, 216, 168)));
            for (var i = 0; i < items.Count; i++)
            {
                // Heights are proportional to max; zero or negative values produce no column
                // because of the height check.
                var height = max > 0 ? (double)items[i].Value / max * plotH : 0;
                var x = i * slot + (slot - barWidth) / 2;
                var brush = i == peak || i == _hover ? ChartPalette.BrushAt(0) : cream;
                if (height > 0)
                    dc.DrawRoundedRectangle(brush, null, new Rect(x, Top + plotH - height, barWidth, height), 2, 2);
                if (i % step == 0)
                {
                    var label = ChartPalette.Format(this, items[i].Name, 10, ChartPalette.Muted);
                    dc.DrawText(label, new Point(i * slot + (slot - label.Width) / 2, Top + plotH + 5));
                }
            }
            // The tooltip follows the hovered column, or else the peak, and is hidden when that
            // value is not positive.
            var shown = _hover >= 0 && _hover < items.Count ? _hover : peak;
            if (shown >= 0 && items[shown].Value > 0)
            {
                var tip = ChartPalette.Format(this, $"{items[shown].Name}: {ChartPalette.Money(items[shown].Value)} · {items[shown].Secondary:0} vendas", 11, ChartPalette.Text, true);
                var height = (double)items[shown].Value / max * plotH;
                var x = shown * slot + slot / 2;
                // The tooltip is centred over the slot, clamped horizontally, and placed 4 px
                // above the column top, never above the element's top edge.
                dc.DrawText(tip, new Point(Math.Clamp(x - tip.Width / 2, 0, Math.Max(0, ActualWidth - tip.Width)),
                    Math.Max(0, Top + plotH - height - tip.Height - 4)));
            }
        }
    }
}
