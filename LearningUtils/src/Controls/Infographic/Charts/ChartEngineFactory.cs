/*
 * Turns a ChartData into a WPF tree built from shapes and text blocks. Render assembles a
 * DockPanel with an optional heading on top, a legend at the bottom for non-pie charts with
 * several series, and a Canvas filling the rest. The canvas clears and redraws itself on every
 * size change by calling DrawPie or DrawXY. Every colour comes from ColorAt, so series 0 takes the
 * section accent and later series cycle through the ChartColors palette without it, which keeps
 * the legend, bars, lines and slices consistent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace LearningUtils.Controls.Infographic.Charts;

/// <summary>
/// Draws a chart with plain WPF shapes: heading, a canvas redrawn at every size change (bar, line,
/// area or pie) and, for several series, a legend.
/// </summary>
public static class ChartEngineFactory
{
    public static FrameworkElement Render(ChartData data, Color accent)
    {
        var panel = new DockPanel();
        if (!string.IsNullOrWhiteSpace(data.Heading))
        {
            var heading = Label(data.Heading, 15, new SolidColorBrush(accent));
            heading.FontWeight = FontWeights.SemiBold;
            heading.Margin = new Thickness(0, 0, 0, 10);
            DockPanel.SetDock(heading, Dock.Top);
            panel.Children.Add(heading);
        }
        // With no series the element holds only the heading and a message; no canvas is added, so
        // no drawing ever runs.
        if (data.Series.Count == 0)
        {
            panel.Children.Add(Label("This chart has no data.", 12, Muted));
            return panel;
        }
        // A pie draws only its first series and labels the slices directly, so it gets no legend,
        // and a single series needs none. The legend is docked before the canvas is added because
        // a DockPanel gives its last child the remaining space.
        if (data.ChartType != "pie" && data.Series.Count > 1)
        {
            var legend = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            for (var i = 0; i < data.Series.Count; i++)
            {
                legend.Children.Add(new Rectangle { Width = 10, Height = 10, Fill = Fill(accent, i), Margin = new Thickness(0, 0, 5, 0) });
                legend.Children.Add(Label(data.Series[i].Name, 11, Muted, new Thickness(0, 0, 14, 0)));
            }
            DockPanel.SetDock(legend, Dock.Bottom);
            panel.Children.Add(legend);
        }
        var canvas = new Canvas { ClipToBounds = true };
        // The canvas has no size until layout, so drawing waits for SizeChanged, and clearing
        // first stops each redraw from stacking on the last. Below 60 px nothing is drawn; the XY
        // margins alone take at least 64 px of width.
        canvas.SizeChanged += (_, _) =>
        {
            canvas.Children.Clear();
            if (canvas.ActualWidth < 60 || canvas.ActualHeight < 60) return;
            if (data.ChartType == "pie") DrawPie(canvas, data, accent);
            else DrawXY(canvas, data, accent);
        };
        panel.Children.Add(canvas);
        return panel;
    }

    /// <summary>
    /// Falls back to gray when there is no Application, or when the theme resource is missing or is
    /// not a Brush.
    /// </summary>
    private static Brush Muted => Application.Current?.TryFindResource("TextFillColorSecondaryBrush") as Brush ?? Brushes.Gray;

    /// <summary>Series (or pie slice) 0 takes the section accent; the rest take the other palette colours.</summary>
    private static Color ColorAt(Color accent, int i)
    {
        // The accent is removed from the list so later series never repeat it. When the accent is
        // a palette colour, 7 others remain, and series 8 wraps back to the same colour as series
        // 1.
        if (i == 0) return accent;
        var others = Enumerable.Range(0, ChartColors.Count).Select(ChartColors.At).Where(c => c != accent).ToList();
        return others[(i - 1) % others.Count];
    }

    private static Brush Fill(Color accent, int i) => new SolidColorBrush(ColorAt(accent, i));

    private static TextBlock Label(string? text, double size, Brush fg, Thickness margin = default) => new()
    {
        Text = text ?? "", FontSize = size, Foreground = fg, Margin = margin,
        TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
    };

    private static void Place(Canvas canvas, UIElement el, double left, double top)
    {
        Canvas.SetLeft(el, left);
        Canvas.SetTop(el, top);
        canvas.Children.Add(el);
    }

    /// <summary>Bar, line and area: y axis with about five round ticks (zero always included), one slot per category.</summary>
    private static void DrawXY(Canvas canvas, ChartData d, Color accent)
    {
        // Values are never empty here: Render draws only with at least one series, and ChartData
        // keeps only series that have points.
        var values = d.Series.SelectMany(s => s.Points).Select(p => p.Y).ToList();
        // Clamping to zero keeps the zero line on the scale. When every value is zero, max becomes
        // 1 so the range is never empty and Log10 stays defined.
        double min = Math.Min(0, values.Min()), max = Math.Max(0, values.Max());
        if (max <= min) max = min + 1;
        var raw = (max - min) / 4;
        var mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        // The step is the quarter range rounded up to 1, 2, 5 or 10 times a power of ten. Example:
        // values 0 to 37 give raw 9.25 and mag 1, so step 10, lo 0, hi 40 and ticks 0, 10, 20, 30,
        // 40.
        var step = (raw / mag) switch { <= 1 => 1, <= 2 => 2, <= 5 => 5, _ => 10 } * mag;
        double lo = Math.Floor(min / step) * step, hi = Math.Ceiling(max / step) * step;

        // Each margin widens by 20 px when its axis label is present. The plot area is what
        // remains, and Y maps lo to its bottom edge and hi to its top.
        double left = string.IsNullOrWhiteSpace(d.YAxisLabel) ? 52 : 72, top = 8, right = 12;
        double bottom = string.IsNullOrWhiteSpace(d.XAxisLabel) ? 24 : 44;
        double w = canvas.ActualWidth - left - right, h = canvas.ActualHeight - top - bottom;
        double Y(double v) => top + h * (hi - v) / (hi - lo);
        var axis = Muted;
        var grid = new SolidColorBrush(Color.FromArgb(40, 128, 128, 128));

        // The tick count is rounded before the cast, so a quotient that lands just under a whole
        // number still draws its last tick.
        for (var k = 0; k <= (int)Math.Round((hi - lo) / step); k++)
        {
            var v = lo + k * step;
            canvas.Children.Add(new Line { X1 = left, X2 = left + w, Y1 = Y(v), Y2 = Y(v), Stroke = grid, StrokeThickness = 1 });
            // Tick labels start at x 18 with width left - 24, so they end right-aligned 6 px
            // before the axis; the -7 offset centres the text on its grid line.
            Place(canvas, new TextBlock { Text = v.ToString("#,0.##"), FontSize = 10, Foreground = axis, Width = left - 24, TextAlignment = TextAlignment.Right }, 18, Y(v) - 7);
        }
        canvas.Children.Add(new Line { X1 = left, X2 = left, Y1 = top, Y2 = top + h, Stroke = axis, StrokeThickness = 1 });
        // The horizontal axis sits at zero rather than at the bottom, so negative values extend
        // below it.
        canvas.Children.Add(new Line { X1 = left, X2 = left + w, Y1 = Y(0), Y2 = Y(0), Stroke = axis, StrokeThickness = 1 });

        var cats = d.Categories;
        // Categories come from all series, so a series that lacks an x leaves that slot empty.
        var slot = w / cats.Count;
        for (var i = 0; i < cats.Count; i++)
            Place(canvas, new TextBlock { Text = cats[i], FontSize = 10, Foreground = axis, Width = slot, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = cats[i] },
                left + i * slot, top + h + 4);
        if (!string.IsNullOrWhiteSpace(d.XAxisLabel))
            Place(canvas, new TextBlock { Text = d.XAxisLabel, FontSize = 11, Foreground = axis, Width = w, TextAlignment = TextAlignment.Center }, left, top + h + 24);
        if (!string.IsNullOrWhiteSpace(d.YAxisLabel))
            Place(canvas, new TextBlock { Text = d.YAxisLabel, FontSize = 11, Foreground = axis, Width = h, TextAlignment = TextAlignment.Center, RenderTransform = new RotateTransform(-90) },
                0, top + h);

        for (var j = 0; j < d.Series.Count; j++)
        {
            var color = ColorAt(accent, j);
            var brush = new SolidColorBrush(color);
            if (d.ChartType == "bar")
            {
                // The bars of one category share the middle 70% of its slot, split evenly among
                // the series, and each is drawn 2 px narrower and shifted 1 px to leave a gap.
                // Example: slot 100 with 2 series gives barW 35, so series 1 starts 15 + 35 + 1 =
                // 51 px into the slot and is 33 px wide.
                var barW = slot * 0.7 / d.Series.Count;
                for (var i = 0; i < cats.Count; i++)
                {
                    if (ChartData.ValueAt(d.Series[j], cats[i]) is not { } v) continue;
                    // Height and top are measured from the zero line, so a negative value draws
                    // downward from the axis and a positive one upward.
                    var bar = new Rectangle { Width = Math.Max(1, barW - 2), Height = Math.Abs(Y(v) - Y(0)), Fill = brush, ToolTip = $"{d.Series[j].Name}: {v:#,0.##}" };
                    Place(canvas, bar, left + i * slot + slot * 0.15 + j * barW + 1, Math.Min(Y(v), Y(0)));
                }
                continue;
            }
            var points = new PointCollection();
            for (var i = 0; i < cats.Count; i++)
                if (ChartData.ValueAt(d.Series[j], cats[i]) is { } v) points.Add(new Point(left + (i + 0.5) * slot, Y(v)));
            if (d.ChartType == "area" && points.Count > 1)
            {
                // The polygon closes the line down to the zero line at its last and first x; a
                // single point has no area, only its dot.
                var area = new PointCollection(points) { new Point(points[^1].X, Y(0)), new Point(points[0].X, Y(0)) };
                canvas.Children.Add(new Polygon { Points = area, Fill = new SolidColorBrush(Color.FromArgb(70, color.R, color.G, color.B)) });
            }
            canvas.Children.Add(new Polyline { Points = points, Stroke = brush, StrokeThickness = 2 });
            foreach (var p in points)
                Place(canvas, new Ellipse { Width = 7, Height = 7, Fill = brush }, p.X - 3.5, p.Y - 3.5);
        }
    }

    /// <summary>Pie of the first series: positive values only, each slice labelled with its x and share.</summary>
    private static void DrawPie(Canvas canvas, ChartData d, Color accent)
    {
        // Only positive values get a slice and count towards the total, so zero and negative
        // points vanish from both the pie and the percentages.
        var points = d.Series[0].Points.Where(p => p.Y > 0).ToList();
        var total = points.Sum(p => p.Y);
        if (total <= 0)
        {
            Place(canvas, Label("This chart has no positive values.", 12, Muted), 0, 0);
            return;
        }
        const double labelW = 130;
        double cx = canvas.ActualWidth / 2, cy = canvas.ActualHeight / 2;
        // The radius leaves 16 px above and below, and room for a 130 px label plus 12 px on each
        // side, but is never under 20. Example: a 600×300 canvas gives cx 300, cy 150 and r =
        // min(134, 158) = 134.
        var r = Math.Max(20, Math.Min(cy - 16, cx - labelW - 12));
        Point At(double deg, double radius) => new(cx + radius * Math.Cos(deg * Math.PI / 180), cy + radius * Math.Sin(deg * Math.PI / 180));

        // Angles grow clockwise because screen y points down, so starting at -90 puts the first
        // slice at twelve o'clock.
        var start = -90.0;
        for (var i = 0; i < points.Count; i++)
        {
            var sweep = 360 * points[i].Y / total;
            var tip = $"{points[i].X}: {points[i].Y:#,0.##}";
            // A lone slice is drawn as a full ellipse, because an arc from a point back to the
            // same point would draw nothing.
            if (points.Count == 1)
                Place(canvas, new Ellipse { Width = 2 * r, Height = 2 * r, Fill = Fill(accent, i), ToolTip = tip }, cx - r, cy - r);
            else
            {
                var figure = new PathFigure { StartPoint = new Point(cx, cy), IsClosed = true };
                figure.Segments.Add(new LineSegment(At(start, r), true));
                // The large-arc flag is set once the sweep passes 180° so that WPF takes the long
                // way between the two ends.
                figure.Segments.Add(new ArcSegment(At(start + sweep, r), new Size(r, r), 0, sweep > 180, SweepDirection.Clockwise, true));
                canvas.Children.Add(new Path { Data = new PathGeometry([figure]), Fill = Fill(accent, i), Stroke = Brushes.White, StrokeThickness = 1, ToolTip = tip });
            }
            var mid = start + sweep / 2;
            var at = At(mid, r + 8);
            // Labels on the left half are right-aligned and shifted a full label width left so
            // they end beside the slice; the others start there.
            var onLeft = Math.Cos(mid * Math.PI / 180) < 0;
            Place(canvas, new TextBlock
            {
                Text = $"{points[i].X} ({points[i].Y / total:P0})", FontSize = 11, Foreground = Muted, Width = labelW,
                TextAlignment = onLeft ? TextAlignment.Right : TextAlignment.Left, TextTrimming = TextTrimming.CharacterEllipsis
            }, onLeft ? at.X - labelW : at.X, at.Y - 8);
            start += sweep;
        }
    }
}
