/*
 * Renders one infographic section as a themed WPF card. Setting Section or AccentIndex calls
 * Rebuild, which picks a builder by the section's Type string. A Type that matches no case falls
 * back to the Raw builder. Each builder creates a new element tree, wraps it in Card, and Rebuild
 * puts that tree into Content. Accent colours come from ChartColors using AccentIndex. Other
 * brushes are looked up in the application resources and use fixed fallbacks when a key is
 * missing. Chart sections are drawn by ChartEngineFactory.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace LearningUtils.Controls.Infographic;

using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using SymbolIcon = Wpf.Ui.Controls.SymbolIcon;
using LearningUtils.Core.Artifacts;
using LearningUtils.Controls.Infographic.Charts;

public sealed class InfographicSectionView : ContentControl
{
    /// <summary>
    /// Any change to Section throws away the current Content and builds a new tree. Setting it to
    /// null leaves the control empty.
    /// </summary>
    public static readonly DependencyProperty SectionProperty =
        DependencyProperty.Register(nameof(Section), typeof(InfographicSection), typeof(InfographicSectionView),
            new PropertyMetadata(null, (d, _) => ((InfographicSectionView)d).Rebuild()));

    /// <summary>
    /// Accent brushes are copied into the elements when they are built and are not bound, so a
    /// change of index also needs a full Rebuild to recolour them.
    /// </summary>
    public static readonly DependencyProperty AccentIndexProperty =
        DependencyProperty.Register(nameof(AccentIndex), typeof(int), typeof(InfographicSectionView),
            new PropertyMetadata(0, (d, _) => ((InfographicSectionView)d).Rebuild()));

    public InfographicSection? Section
    {
        get => (InfographicSection?)GetValue(SectionProperty);
        set => SetValue(SectionProperty, value);
    }

    public int AccentIndex
    {
        get => (int)GetValue(AccentIndexProperty);
        set => SetValue(AccentIndexProperty, value);
    }

    /// <summary>
    /// This is the accent colour that ChartColors picks for the current AccentIndex. Chart sections
    /// receive it as a raw Color, and every other builder uses it through Accent.
    /// </summary>
    Color AccentColor => ChartColors.At(AccentIndex);

    /// <summary>
    /// Each read creates a new SolidColorBrush from the current AccentIndex, so elements do not
    /// share a brush instance.
    /// </summary>
    Brush Accent => new SolidColorBrush(AccentColor);

    /// <summary>
    /// TryFindResource gives null when the key is missing, and the as-cast also gives null when the
    /// resource is not a Brush. In both cases the fallback brush is used. Application.Current must
    /// be non-null.
    /// </summary>
    static Brush Themed(string key, Brush fallback) =>
        Application.Current.TryFindResource(key) as Brush ?? fallback;

    /// <summary>
    /// This is looked up again on every read, like Accent, so each use gets the brush that is
    /// current at build time.
    /// </summary>
    Brush Secondary => Themed("TextFillColorSecondaryBrush", Brushes.Gray);

    void Rebuild()
    {
        var s = Section;
        if (s is null) { Content = null; return; }

        // A null Type is treated as an empty string and ends in Raw. Lower-casing lets
        // "KeyPoints", "KEYPOINTS" and "keypoints" all select the same builder.
        FrameworkElement content = (s.Type ?? "").ToLowerInvariant() switch
        {
            "hero" => Hero(s),
            "stats" => Stats(s),
            "keypoints" => KeyPoints(s),
            "steps" => Steps(s),
            "timeline" => Timeline(s),
            "comparison" => Comparison(s),
            "proscons" => ProsCons(s),
            "definitions" => Definitions(s),
            "flashcards" => Flashcards(s),
            "callout" => Callout(s),
            "chart" => Chart(s),
            _ => Raw(s)
        };
        Content = content;
    }

    /// <summary>
    /// Background and border fall back to the theme card brushes. Among the builders, only Callout
    /// passes its own fill and stroke. The 12-unit bottom margin spaces out cards stacked one after
    /// another.
    /// </summary>
    Border Card(UIElement child, Brush? bg = null, Brush? stroke = null) => new()
    {
        Background = bg ?? Themed("CardBackgroundFillColorSecondaryBrush", Brushes.White),
        BorderBrush = stroke ?? Themed("CardStrokeColorDefaultBrush", Brushes.LightGray),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(16),
        Margin = new Thickness(0, 0, 0, 12),
        Child = child
    };

    /// <summary>
    /// Null or blank headings are skipped entirely, so a section without a heading gets no empty
    /// gap above its body.
    /// </summary>
    void AddHeading(Panel host, string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        host.Children.Add(new TextBlock
        {
            Text = text,
            FontWeight = FontWeights.SemiBold,
            FontSize = 15,
            Foreground = Accent,
            Margin = new Thickness(0, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap
        });
    }

    /// <summary>
    /// Unlike Themed, FindResource throws when the key is absent. Whenever fg is omitted,
    /// TextFillColorPrimaryBrush must therefore exist in the application resources.
    /// </summary>
    static TextBlock Wrap(string? text, double size = 13, Brush? fg = null, FontWeight? weight = null) => new()
    {
        Text = text ?? "",
        FontSize = size,
        TextWrapping = TextWrapping.Wrap,
        Foreground = fg ?? (Brush)Application.Current.FindResource("TextFillColorPrimaryBrush"),
        FontWeight = weight ?? FontWeights.Normal
    };

    /// <summary>
    /// The pill badge appears only when Badge has text. The title TextBlock is added in every case,
    /// and a null title simply shows nothing.
    /// </summary>
    FrameworkElement Hero(InfographicSection s)
    {
        var panel = new StackPanel();
        if (!string.IsNullOrWhiteSpace(s.Badge))
        {
            panel.Children.Add(new Border
            {
                Background = Accent,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 3, 10, 3),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 8),
                Child = new TextBlock
                {
                    Text = s.Badge,
                    Foreground = Brushes.White,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold
                }
            });
        }
        panel.Children.Add(new TextBlock { Text = s.Title, FontSize = 22, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrWhiteSpace(s.Subtitle))
            panel.Children.Add(Wrap(s.Subtitle, 14, Secondary));
        return Card(panel);
    }

    FrameworkElement Stats(InfographicSection s)
    {
        var panel = new StackPanel();
        AddHeading(panel, s.Heading);
        // A WrapPanel lets the stat tiles flow onto new lines when the card is narrow. Each tile's
        // MinWidth of 90 keeps short values in similar-width columns.
        var row = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        foreach (var st in s.StatItems)
        {
            // Each stat becomes a tile with a large accent value stacked over a small secondary
            // label.
            row.Children.Add(new StackPanel
            {
                MinWidth = 90,
                Margin = new Thickness(0, 0, 22, 8),
                Children =
                {
                    new TextBlock { Text = st.Value, FontSize = 26, FontWeight = FontWeights.Bold, Foreground = Accent },
                    new TextBlock { Text = st.Label, FontSize = 11, Foreground = Secondary, TextWrapping = TextWrapping.Wrap }
                }
            });
        }
        panel.Children.Add(row);
        return Card(panel);
    }

    FrameworkElement KeyPoints(InfographicSection s)
    {
        var panel = new StackPanel();
        AddHeading(panel, s.Heading);
        foreach (var kp in s.KeyPointItems)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            // The Auto column holds the icon and the star column takes the rest of the width for
            // the text.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // If IconMap.Resolve yields null, no icon is added. Column 0 then shrinks to zero
            // width and the text starts at the left edge.
            if (IconMap.Resolve(kp.Icon) is { } symbol)
            {
                var icon = new SymbolIcon
                {
                    Symbol = symbol,
                    FontSize = 20,
                    Foreground = Accent,
                    Margin = new Thickness(0, 1, 10, 0),
                    VerticalAlignment = VerticalAlignment.Top
                };
                Grid.SetColumn(icon, 0);
                grid.Children.Add(icon);
            }
            var texts = new StackPanel();
            texts.Children.Add(Wrap(kp.Title, 13, null, FontWeights.SemiBold));
            if (!string.IsNullOrWhiteSpace(kp.Body))
                texts.Children.Add(Wrap(kp.Body, 12, Secondary));
            Grid.SetColumn(texts, 1);
            grid.Children.Add(texts);
            panel.Children.Add(grid);
        }
        return Card(panel);
    }

    FrameworkElement Steps(InfographicSection s)
    {
        var panel = new StackPanel();
        AddHeading(panel, s.Heading);
        // The badge number is 1-based and goes up after each item, so the third step shows "3".
        int n = 1;
        foreach (var st in s.StepItems)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // A 24×24 border with a corner radius of 12 (half its size) draws a circle. Its top
            // margin of 1 lines the circle up with the title text.
            var badge = new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                Background = Accent, Margin = new Thickness(0, 1, 10, 0), VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = n.ToString(), Foreground = Brushes.White, FontSize = 12, FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(badge, 0);
            grid.Children.Add(badge);

            var texts = new StackPanel();
            texts.Children.Add(Wrap(st.Title, 13, null, FontWeights.SemiBold));
            if (!string.IsNullOrWhiteSpace(st.Body))
                texts.Children.Add(Wrap(st.Body, 12, Secondary));
            Grid.SetColumn(texts, 1);
            grid.Children.Add(texts);
            panel.Children.Add(grid);
            n++;
        }
        return Card(panel);
    }

    FrameworkElement Timeline(InfographicSection s)
    {
        var panel = new StackPanel();
        AddHeading(panel, s.Heading);
        foreach (var t in s.TimelineItems)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The dot's top margin of 4 places it roughly level with the first text line beside
            // it.
            var dot = new Ellipse { Width = 10, Height = 10, Fill = Accent, Margin = new Thickness(0, 4, 10, 0), VerticalAlignment = VerticalAlignment.Top };
            Grid.SetColumn(dot, 0);
            grid.Children.Add(dot);

            var texts = new StackPanel();
            // The date line appears only when Date has text, so undated entries start with their
            // title.
            if (!string.IsNullOrWhiteSpace(t.Date))
                texts.Children.Add(new TextBlock { Text = t.Date, FontSize = 11, Foreground = Accent, FontWeight = FontWeights.SemiBold });
            texts.Children.Add(Wrap(t.Title, 13, null, FontWeights.SemiBold));
            if (!string.IsNullOrWhiteSpace(t.Body))
                texts.Children.Add(Wrap(t.Body, 12, Secondary));
            Grid.SetColumn(texts, 1);
            grid.Children.Add(texts);
            panel.Children.Add(grid);
        }
        return Card(panel);
    }

    FrameworkElement Comparison(InfographicSection s)
    {
        // Null column labels or null rows are treated as empty lists, so the counts and loops
        // below never see null.
        var cols = s.ColumnLabels ?? new();
        var rows = s.Rows ?? new();
        var panel = new StackPanel();
        AddHeading(panel, s.Heading);
        // n is the number of data columns. With rows, it is the largest Values count: rows holding
        // 2 and 3 values give n=3. Without rows, it assumes the first label belongs to the
        // attribute column, so 4 labels give n=3.
        int n = rows.Count > 0 ? rows.Max(r => r.Values?.Count ?? 0) : Math.Max(0, cols.Count - 1);
        string firstHeader = "";
        var dataHeaders = cols;
        // If there is exactly one more label than n, the first label heads the attribute column.
        // For example, ["Feature","A","B","C"] with n=3 gives the corner header "Feature" and the
        // data headers A, B and C. Otherwise every label is a data header and the corner cell
        // stays blank.
        if (cols.Count == n + 1) { firstHeader = cols[0]; dataHeaders = cols.Skip(1).ToList(); }

        var grid = new Grid();
        // The attribute column is 1.2 stars wide. One 1-star column is added per data header, so
        // the header count, not n, decides how many value columns appear. Values beyond that count
        // are not shown.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        foreach (var _ in dataHeaders) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Row 0 is the header row, and data rows start at grid row 1.
        grid.RowDefinitions.Add(new RowDefinition());

        // This local function writes into the enclosing grid. Header cells use the semibold accent
        // style and body cells use the primary text brush.
        void AddCell(int r, int c, string text, bool header)
        {
            var tb = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(6),
                FontSize = 12,
                FontWeight = header ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = header ? Accent : (Brush)Application.Current.FindResource("TextFillColorPrimaryBrush")
            };
            Grid.SetRow(tb, r);
            Grid.SetColumn(tb, c);
            grid.Children.Add(tb);
        }

        AddCell(0, 0, firstHeader, true);
        for (int i = 0; i < dataHeaders.Count; i++) AddCell(0, i + 1, dataHeaders[i], true);

        for (int r = 0; r < rows.Count; r++)
        {
            // Each data row adds its own RowDefinition before its cells are placed at r+1.
            grid.RowDefinitions.Add(new RowDefinition());
            var row = rows[r].Values ?? new();
            AddCell(r + 1, 0, rows[r].Attribute, false);
            for (int c = 0; c < dataHeaders.Count; c++)
                AddCell(r + 1, c + 1, c < row.Count ? row[c] : "", false);
            // The divider shares the grid row with that row's cells and sits at the bottom of it.
            // Its column span covers the attribute column plus every data column.
            var divider = new Border
            {
                Height = 1, Background = Themed("CardStrokeColorDefaultBrush", Brushes.LightGray), Opacity = 0.6,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            Grid.SetRow(divider, r + 1);
            Grid.SetColumnSpan(divider, dataHeaders.Count + 1);
            grid.Children.Add(divider);
        }
        panel.Children.Add(grid);
        return Card(panel);
    }

    FrameworkElement ProsCons(InfographicSection s)
    {
        var panel = new StackPanel();
        AddHeading(panel, s.Heading);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Pros use the theme's success brush and cons its critical brush, falling back to plain
        // green and red.
        var accentGreen = Themed("SystemFillColorSuccessBrush", Brushes.Green);
        var accentRed = Themed("SystemFillColorCriticalBrush", Brushes.Red);

        // This builds one side of the two-column layout: a coloured label, then one row per item
        // with the mark glyph in front of wrapped text.
        StackPanel Column(string label, System.Collections.Generic.IEnumerable<string> items, Brush color, string mark)
        {
            var col = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
            col.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Foreground = color, Margin = new Thickness(0, 0, 0, 6) });
            foreach (var item in items)
            {
                var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
                row.Children.Add(new TextBlock { Text = mark, Foreground = color, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Top });
                row.Children.Add(Wrap(item, 12));
                col.Children.Add(row);
            }
            return col;
        }

        // A blank label falls back to "Pros" or "Cons", and a null list renders as a label with no
        // items.
        var pros = Column(string.IsNullOrWhiteSpace(s.ProsLabel) ? "Pros" : s.ProsLabel!, s.Pros ?? new(), accentGreen, "✓");
        var cons = Column(string.IsNullOrWhiteSpace(s.ConsLabel) ? "Cons" : s.ConsLabel!, s.Cons ?? new(), accentRed, "✗");
        Grid.SetColumn(pros, 0); Grid.SetColumn(cons, 1);
        grid.Children.Add(pros); grid.Children.Add(cons);
        panel.Children.Add(grid);
        return Card(panel);
    }

    FrameworkElement Definitions(InfographicSection s)
    {
        var panel = new StackPanel();
        AddHeading(panel, s.Heading);
        foreach (var d in s.DefinitionItems)
        {
            var entry = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            entry.Children.Add(Wrap(d.Term, 13, Accent, FontWeights.SemiBold));
            entry.Children.Add(Wrap(d.Definition, 12, Secondary));
            panel.Children.Add(entry);
        }
        return Card(panel);
    }

    FrameworkElement Flashcards(InfographicSection s)
    {
        var panel = new StackPanel();
        AddHeading(panel, s.Heading);
        foreach (var it in s.FlashcardItems)
        {
            var content = new TextBlock { Text = it.Question, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
            var hint = new TextBlock { Text = "Tap to flip", FontSize = 10, Foreground = Secondary, Margin = new Thickness(0, 6, 0, 0) };
            var card = new StackPanel();
            card.Children.Add(content);
            card.Children.Add(hint);
            var border = new Border
            {
                Background = Themed("CardBackgroundFillColorDefaultBrush", Brushes.White),
                BorderBrush = Accent,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 8),
                Cursor = Cursors.Hand,
                Child = card
            };
            // Each loop pass declares its own showAnswer and its own it variable, so every card's
            // click handler flips only that card.
            bool showAnswer = false;
            border.MouseLeftButtonUp += (_, _) =>
            {
                showAnswer = !showAnswer;
                // A click swaps question and answer text, drops the bold when showing the answer,
                // and changes the hint to match. A second click restores the question.
                content.Text = showAnswer ? it.Answer : it.Question;
                content.FontWeight = showAnswer ? FontWeights.Normal : FontWeights.SemiBold;
                hint.Text = showAnswer ? "Tap to show question" : "Tap to flip";
            };
            panel.Children.Add(border);
        }
        return Card(panel);
    }

    FrameworkElement Callout(InfographicSection s)
    {
        string fillKey, strokeKey;
        Color tone;
        // A null Tone counts as "info". Any value other than success, warning or danger gets the
        // attention (blue) style.
        switch ((s.Tone ?? "info").ToLowerInvariant())
        {
            case "success": (fillKey, strokeKey, tone) = ("SystemFillColorSuccessBackgroundBrush", "SystemFillColorSuccessBrush", Colors.Green); break;
            case "warning": (fillKey, strokeKey, tone) = ("SystemFillColorCautionBackgroundBrush", "SystemFillColorCautionBrush", Colors.Orange); break;
            case "danger": (fillKey, strokeKey, tone) = ("SystemFillColorCriticalBackgroundBrush", "SystemFillColorCriticalBrush", Colors.Red); break;
            default: (fillKey, strokeKey, tone) = ("SystemFillColorAttentionBackgroundBrush", "SystemFillColorAttentionBrush", Color.FromRgb(45, 108, 223)); break;
        }
        // The fallback fill is the tone colour at alpha 28 of 255, about 11% opacity, giving a
        // faint tint. The fallback stroke is the same colour fully opaque.
        var fill = Themed(fillKey, new SolidColorBrush(Color.FromArgb(28, tone.R, tone.G, tone.B)));
        var stroke = Themed(strokeKey, new SolidColorBrush(tone));

        var panel = new StackPanel();
        if (!string.IsNullOrWhiteSpace(s.Title))
            panel.Children.Add(new TextBlock { Text = s.Title, FontWeight = FontWeights.SemiBold, Foreground = stroke, Margin = new Thickness(0, 0, 0, 4), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(Wrap(s.Body));
        return Card(panel, fill, stroke);
    }

    FrameworkElement Chart(InfographicSection s)
    {
        // The section is turned into ChartData and drawn with the raw accent colour rather than a
        // brush. MinHeight keeps the chart at least 240 units tall inside its card.
        var el = ChartEngineFactory.Render(ChartData.From(s), AccentColor);
        el.MinHeight = 240;
        return Card(el);
    }

    FrameworkElement Raw(InfographicSection s)
    {
        var panel = new StackPanel();
        // When Heading is blank, Title is shown as the heading instead. If both are blank, no
        // heading appears.
        AddHeading(panel, string.IsNullOrWhiteSpace(s.Heading) ? s.Title : s.Heading);
        if (!string.IsNullOrWhiteSpace(s.Body))
            panel.Children.Add(Wrap(s.Body, 13, Secondary));
        return Card(panel);
    }
}
