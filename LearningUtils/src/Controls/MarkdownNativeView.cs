/*
 * Turns a Markdown string into a tree of WPF elements and sets it as the control's content,
 * rebuilding it whenever the text, the source list or that list's contents change, and on load or
 * on becoming visible. Rebuild first wraps each bare [n] citation in private-use sentinel
 * characters so Markdig leaves it alone, then parses with a shared pipeline and walks the blocks
 * through RenderBlock, which calls RenderList and RenderTable for containers and AppendInline for
 * inline content. Text ends up in AppendTextWithCitations, which turns sentinels back into "[n]",
 * as a link when the index matches a source. The index-to-source dictionary is built once per
 * rebuild and passed down every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows;
using System.Windows.Media;
using Markdig;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using LearningUtils.ViewModels;
using Binding = System.Windows.Data.Binding;
using Block = Markdig.Syntax.Block;
using Inline = Markdig.Syntax.Inlines.Inline;
using Table = Markdig.Extensions.Tables.Table;
using TableRow = Markdig.Extensions.Tables.TableRow;
using TableCell = Markdig.Extensions.Tables.TableCell;

namespace LearningUtils.Controls;

/// <summary>
/// Native Markdown → WPF renderer built on a Markdig pipeline (pipe tables, emphasis extras, auto links).
/// Supports headings, paragraphs, lists, block quotes, pipe tables, code blocks, horizontal rules,
/// bold/italic/strike, sub- and superscript, inserted and marked text, inline code and links; inline
/// images render as their title text. Inline <c>[1]</c>–<c>[n]</c> citations render as accent links
/// that show the cited source on click.
/// </summary>
public sealed class MarkdownNativeView : ContentControl
{
    /// <summary>Markdown source.</summary>
    public static readonly DependencyProperty MarkdownProperty =
        DependencyProperty.Register(nameof(Markdown), typeof(string), typeof(MarkdownNativeView),
            new PropertyMetadata(string.Empty, (d, _) => ((MarkdownNativeView)d).Rebuild()));
    /// <summary>
    /// Setting this runs Rebuild through the property's change callback, so every assignment
    /// re-renders the whole view.
    /// </summary>
    public string Markdown { get => (string)GetValue(MarkdownProperty); set => SetValue(MarkdownProperty, value); }

    /// <summary>Source documents the chat turn was grounded in. Each cited [n] marker whose index matches a
    /// source becomes a link; any other citation stays plain text. Changing this re-renders.</summary>
    public static readonly DependencyProperty SourcesProperty =
        DependencyProperty.Register(nameof(Sources), typeof(System.Collections.Generic.IEnumerable<SourceItem>), typeof(MarkdownNativeView),
            new PropertyMetadata(null, OnSourcesChanged));
    /// <summary>Citable sources, matched by <see cref="SourceItem.Index"/>. When the collection raises
    /// <c>CollectionChanged</c> the view re-renders.</summary>
    public System.Collections.Generic.IEnumerable<SourceItem>? Sources { get => (System.Collections.Generic.IEnumerable<SourceItem>?)GetValue(SourcesProperty); set => SetValue(SourcesProperty, value); }

    /// <summary>
    /// Moves the collection-change subscription from the old source collection to the new one
    /// before re-rendering, so edits to the old collection no longer trigger rebuilds of this view.
    /// </summary>
    private static void OnSourcesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var v = (MarkdownNativeView)d;
        if (e.OldValue is System.Collections.Specialized.INotifyCollectionChanged oldNc) oldNc.CollectionChanged -= v.OnSourcesCollectionChanged;
        if (e.NewValue is System.Collections.Specialized.INotifyCollectionChanged nc) nc.CollectionChanged += v.OnSourcesCollectionChanged;
        v.Rebuild();
    }

    /// <summary>
    /// Any add, remove or reset in the source collection re-renders everything, since citation
    /// links are decided at render time.
    /// </summary>
    private void OnSourcesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => Rebuild();

    /// <summary>Sources keyed by index; when several share an index the first one wins.</summary>
    private System.Collections.Generic.Dictionary<int, SourceItem> SourcesByIndex()
        => (Sources ?? System.Linq.Enumerable.Empty<SourceItem>()).GroupBy(s => s.Index).ToDictionary(g => g.Key, g => g.First());

    // Citation markers are wrapped in private-use sentinels before parsing so they survive Markdig
    // unchanged, and are turned back into "[n]" before text reaches the view.
    private static readonly char CiteOpen = '\uF8FF';
    /// <summary>
    /// Open and close are different characters, so CiteSentinel can tell where a wrapped number
    /// begins and ends.
    /// </summary>
    private static readonly char CiteClose = '\uF8FE';

    /// <summary>
    /// Matches a bracketed run of digits not followed by "(", so inline links such as "[1](url)"
    /// keep their link syntax and are not treated as citations.
    /// </summary>
    private static readonly Regex CiteProtect = new(@"\[(\d+)\](?!\()", RegexOptions.Compiled);
    /// <summary>
    /// Matches only the wrapped form, capturing the digits between the two sentinels.
    /// </summary>
    private static readonly Regex CiteSentinel = new(CiteOpen + @"(\d+)" + CiteClose, RegexOptions.Compiled);
    /// <summary>A reference-link definition such as "[1]: https://…"; its numeric label is a link, not a citation.</summary>
    private static readonly Regex LinkDefinition = new(@"^ {0,3}\[(\d+)\]:", RegexOptions.Compiled | RegexOptions.Multiline);

    /// <summary>
    /// Built once and shared by every instance; it adds pipe tables, the extra emphasis kinds and
    /// auto links to the default Markdig parsing.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline =
        new MarkdownPipelineBuilder()
            .UsePipeTables()
            .UseEmphasisExtras(EmphasisExtraOptions.Default)
            .UseAutoLinks()
            .Build();

    /// <summary>
    /// WPF tries these families in order and uses the first one available, for both code blocks and
    /// inline code.
    /// </summary>
    private static readonly FontFamily Mono = new("Cascadia Code, Consolas, monospace");

    public MarkdownNativeView()
    {
        // The base size comes from ChatTypography; headings are sized separately through
        // ChatTypography.Heading.
        FontSize = ChatTypography.FontSize;
        Loaded += (_, _) =>
        {
            // The Sources collection is watched only while loaded, so a collection that outlives
            // this view does not keep it alive.
            if (Sources is System.Collections.Specialized.INotifyCollectionChanged nc)
            {
                // Removing before adding keeps exactly one subscription when Loaded fires more
                // than once; removing a handler that was never added does nothing.
                nc.CollectionChanged -= OnSourcesCollectionChanged;
                nc.CollectionChanged += OnSourcesCollectionChanged;
            }
            Rebuild();
        };
        // Pairs with the Loaded handler, detaching so the collection holds no reference to this
        // view while it is unloaded.
        Unloaded += (_, _) => { if (Sources is System.Collections.Specialized.INotifyCollectionChanged nc) nc.CollectionChanged -= OnSourcesCollectionChanged; };
        // Rebuilding on becoming visible also looks up the theme brushes again, because Brush
        // resolves them afresh on each render.
        IsVisibleChanged += (_, e) => { if (e.NewValue is true) Rebuild(); };
    }

    private static string Protect(string md)
    {
        // Labels that have a link definition are left for Markdig to parse as reference links.
        var defined = LinkDefinition.Matches(md).Select(d => d.Groups[1].Value).ToHashSet();
        // The definition line's own label is left alone too, because its number is in the defined
        // set.
        return CiteProtect.Replace(md, m => defined.Contains(m.Groups[1].Value) ? m.Value : CiteOpen + m.Groups[1].Value + CiteClose);
    }

    /// <summary>
    /// Skips the regex when the text holds no open sentinel, returning the same string.
    /// </summary>
    private static string Restore(string text) => text.IndexOf(CiteOpen) < 0 ? text : CiteSentinel.Replace(text, m => "[" + m.Groups[1].Value + "]");

    /// <summary>
    /// Builds a fresh panel on every call and replaces Content wholesale; a null Markdown is
    /// treated as empty and yields an empty panel.
    /// </summary>
    private void Rebuild()
    {
        var panel = new StackPanel();
        var md = Protect(Markdown ?? "");
        if (md.Length > 0)
        {
            // Built once here and threaded through every render call so each citation lookup is a
            // dictionary hit.
            var cites = SourcesByIndex(); // [n] → hyperlink when the index resolves (else plain text)
            // Parsing runs on the protected text, so each citation reaches the renderer as a
            // LiteralInline holding sentinels.
            foreach (var block in Markdig.Markdown.Parse(md, Pipeline))
                RenderBlock(block, panel.Children, cites);

            // Fallback: nothing produced blocks but there is text → show it raw rather than blank.
            if (panel.Children.Count == 0 && !string.IsNullOrWhiteSpace(Restore(md)))
                panel.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap }
                    .WithInlines(tb => AppendTextWithCitations(tb.Inlines, md, cites)));
        }
        // Assigned last, so the view only ever shows a fully built panel.
        Content = panel;
    }

    /// <summary>
    /// Case order matters: headings, paragraphs and code blocks are all LeafBlocks and must be
    /// matched before the LeafBlock catch-all. A block matching none of the cases adds nothing.
    /// </summary>
    private void RenderBlock(Block block, UIElementCollection target, Dictionary<int, SourceItem> cites)
    {
        switch (block)
        {
            case HeadingBlock heading:
                // The top margin is 0 for the first element in the target and 8 otherwise, so a
                // leading heading sits flush with the top.
                target.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold,
                        FontSize = ChatTypography.Heading(heading.Level), Margin = new Thickness(0, target.Count == 0 ? 0 : 8, 0, 4) }
                    .WithInlines(tb => AppendInlines(tb.Inlines, heading.Inline, cites)));
                break;
            case ParagraphBlock paragraph:
                target.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) }
                    .WithInlines(tb => AppendInlines(tb.Inlines, paragraph.Inline, cites)));
                break;
            case ListBlock list:
                RenderList(list, target, cites);
                break;
            case QuoteBlock quote:
            {
                var inner = new StackPanel();
                // Quote contents go through RenderBlock again, so lists, code or nested quotes
                // inside a quote render the same way as at top level.
                foreach (var child in quote)
                    RenderBlock(child, inner.Children, cites);
                target.Add(new Border {
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    BorderBrush = Brush("AccentFillColorDefaultBrush", Brushes.Gray),
                    Padding = new Thickness(8, 0, 0, 0), Margin = new Thickness(0, 0, 0, 6), Opacity = 0.85, Child = inner });
                break;
            }
            case Table table:
                RenderTable(table, target, cites);
                break;
            // Covers both fenced and indented code. Protect also rewrote any [n] inside the code,
            // so Restore puts the original brackets back.
            case CodeBlock code:
                target.Add(new Border {
                    Background = Brush("SubtleFillColorSecondaryBrush", Brushes.WhiteSmoke), CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 6),
                    Child = new TextBlock { Text = Restore(code.Lines.ToString()), FontFamily = Mono, TextWrapping = TextWrapping.Wrap } });
                break;
            case ThematicBreakBlock:
                // A one-pixel-high filled border stands in for a horizontal rule.
                target.Add(new Border { Height = 1, Margin = new Thickness(0, 6, 0, 6), Background = Brush("CardStrokeColorDefaultBrush", Brushes.Gray) });
                break;
            case LeafBlock leaf:
                // A leaf block with no inline content is dropped entirely.
                if (leaf.Inline is not null)
                    target.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) }
                        .WithInlines(tb => AppendInlines(tb.Inlines, leaf.Inline, cites)));
                break;
        }
    }

    /// <summary>
    /// Each item becomes a two-column grid row: an auto-width marker column and a star-width column
    /// holding the item's blocks.
    /// </summary>
    private void RenderList(ListBlock list, UIElementCollection target, Dictionary<int, SourceItem> cites)
    {
        // Numbering always begins at 1 and counts up per item, so three ordered items get "1.",
        // "2.", "3.".
        int number = 1;
        foreach (var item in list.OfType<ListItemBlock>())
        {
            string marker = list.IsOrdered ? $"{number++}." : "•";
            var content = new StackPanel();
            foreach (var child in item)
                RenderBlock(child, content.Children, cites);

            var row = new Grid { Margin = new Thickness(0, 1, 0, 1) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Right alignment with a 16-unit minimum width keeps one- and two-digit numbers lined
            // up on their periods; bullets get an extra 4 units of left inset.
            var bullet = new TextBlock { Text = marker, Margin = new Thickness(list.IsOrdered ? 0 : 4, 0, 8, 0), TextAlignment = TextAlignment.Right, MinWidth = 16 };
            Grid.SetColumn(bullet, 0);
            Grid.SetColumn(content, 1);
            row.Children.Add(bullet);
            row.Children.Add(content);
            target.Add(row);
        }
    }

    private void RenderTable(Table table, UIElementCollection target, Dictionary<int, SourceItem> cites)
    {
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 8) };
        var stroke = Brush("CardStrokeColorDefaultBrush", Brushes.Gray);
        // The column count is the widest row's cell count: rows of 3 and 2 cells give 3 columns,
        // and the shorter row leaves its last column empty. A table with no rows yields 0.
        int columns = table.OfType<TableRow>().Select(r => r.Count).DefaultIfEmpty(0).Max();
        for (int c = 0; c < columns; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        int rowIndex = 0;
        foreach (var row in table.OfType<TableRow>())
        {
            // Auto height lets each row grow to its tallest cell.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            int col = 0;
            foreach (var cell in row.OfType<TableCell>())
            {
                var content = new StackPanel();
                foreach (var child in cell)
                    RenderBlock(child, content.Children, cites);
                var border = new Border { BorderBrush = stroke, BorderThickness = new Thickness(0.5), Padding = new Thickness(6, 3, 6, 3), Child = content };
                // Only direct TextBlock children of the cell are set; the runs inside them inherit
                // the weight from their TextBlock.
                if (row.IsHeader) content.TextElementFontWeight(FontWeights.SemiBold); // runs inherit it
                Grid.SetRow(border, rowIndex);
                Grid.SetColumn(border, col);
                grid.Children.Add(border);
                col++;
            }
            rowIndex++;
        }
        target.Add(grid);
    }

    /// <summary>
    /// A null container, such as a block without inline content, adds nothing.
    /// </summary>
    private void AppendInlines(InlineCollection target, ContainerInline? container, Dictionary<int, SourceItem> cites)
    {
        if (container is null) return;
        foreach (var inline in container)
            AppendInline(target, inline, cites);
    }

    /// <summary>
    /// Case order matters: emphasis and links are ContainerInlines, so they must be matched before
    /// the ContainerInline catch-all.
    /// </summary>
    private void AppendInline(InlineCollection target, Inline inline, Dictionary<int, SourceItem> cites)
    {
        switch (inline)
        {
            case LiteralInline literal:
                AppendTextWithCitations(target, literal.Content.ToString(), cites);
                break;
            case EmphasisInline em:
            {
                var span = new Span();
                // The emphasis extras: "~~" strikethrough, "~" subscript, "^" superscript, "++"
                // inserted and "==" marked. For "*" and "_", 2 or more ("**") means bold and 1
                // means italic.
                if (em.DelimiterChar == '~' && em.DelimiterCount >= 2) { span.TextDecorations = TextDecorations.Strikethrough; }
                else if (em.DelimiterChar == '~') span.BaselineAlignment = BaselineAlignment.Subscript;
                else if (em.DelimiterChar == '^') span.BaselineAlignment = BaselineAlignment.Superscript;
                else if (em.DelimiterChar == '+') span.TextDecorations = TextDecorations.Underline;
                else if (em.DelimiterChar == '=') span.Background = Brush("SystemFillColorCautionBackgroundBrush", Brushes.Yellow);
                else if (em.DelimiterCount >= 2) span.FontWeight = FontWeights.Bold;
                else span.FontStyle = FontStyles.Italic;
                // Children are appended into the span, so nested emphasis stacks, for example
                // italic inside bold.
                foreach (var child in em) AppendInline(span.Inlines, child, cites);
                target.Add(span);
                break;
            }
            case CodeInline code:
                target.Add(new Run(Restore(code.Content)) { FontFamily = Mono, Background = Brush("SubtleFillColorSecondaryBrush", Brushes.WhiteSmoke) });
                break;
            // Link text is always rendered as a hyperlink, but only absolute http, https and
            // mailto URLs get a target; any other URL leaves a hyperlink that goes nowhere.
            case LinkInline { IsImage: false } link:
            {
                var h = new Hyperlink { Cursor = System.Windows.Input.Cursors.Hand };
                foreach (var child in link) AppendInline(h.Inlines, child, cites);
                if (Uri.TryCreate(link.Url, UriKind.Absolute, out var uri) && IsWebUri(uri))
                {
                    h.NavigateUri = uri;
                    h.RequestNavigate += (_, e) =>
                    {
                        // The URL is handed to the shell to open; any failure there is swallowed
                        // and the event is still marked handled.
                        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
                        catch { }
                        e.Handled = true;
                    };
                }
                target.Add(h);
                break;
            }
            // Images show only their title, or nothing when there is none; the alt-text children
            // are not rendered.
            case LinkInline img when img.IsImage:
                AppendTextWithCitations(target, img.Title ?? "", cites);
                break;
            case AutolinkInline auto:
                // The URL appears as plain text, not as a clickable link.
                target.Add(new Run(auto.Url));
                break;
            case LineBreakInline lb:
                // A soft line break becomes a space so wrapped source lines flow together; only a
                // hard break starts a new line.
                target.Add(lb.IsHard ? new LineBreak() : new Run(" "));
                break;
            case ContainerInline container:
                foreach (var child in container) AppendInline(target, child, cites);
                break;
            default:
                // Unknown inline kinds fall back to their string form, with sentinels restored,
                // and are skipped when that string is empty.
                var raw = inline.ToString();
                if (!string.IsNullOrEmpty(raw)) target.Add(new Run(Restore(raw)));
                break;
        }
    }

    /// <summary>Appends text, rendering each sentinel-wrapped citation number as an accent hyperlink
    /// <c>"[N]"</c> that opens the citation popover when the index is in <paramref name="cites"/>, or as a
    /// plain <c>"[N]"</c> run otherwise.</summary>
    private void AppendTextWithCitations(InlineCollection target, string text, Dictionary<int, SourceItem> cites)
    {
        // A null or empty string adds nothing.
        if (string.IsNullOrEmpty(text)) return;
        // When the accent brush is not found this stays null and the link falls back to the
        // control's foreground.
        var accent = Brush("AccentTextFillColorPrimaryBrush", null);
        int last = 0;
        foreach (Match m in CiteSentinel.Matches(text))
        {
            // Adds the ordinary text between the previous match and this one.
            if (m.Index > last) target.Add(new Run(text[last..m.Index]));
            // The sentinel regex only captures digits; a run too long for int is no source index
            // and stays plain text.
            if (int.TryParse(m.Groups[1].Value, out var k) && cites.TryGetValue(k, out var src))
            {
                // Clearing the decorations removes the default hyperlink underline; the tooltip
                // shows the source's file name.
                var link = new Hyperlink(new Run($"[{k}]")) { Foreground = accent ?? Foreground, TextDecorations = null, ToolTip = src.FileName, Cursor = System.Windows.Input.Cursors.Hand };
                // Clicking hands the matched source to CitationPopover.Show.
                link.Click += (_, _) => CitationPopover.Show(src, null);
                target.Add(link);
            }
            else target.Add(new Run($"[{m.Groups[1].Value}]"));
            // For text "a", sentinel 2, "b" with source 2 present, this produces a Run "a", a link
            // "[2]" and, after the loop, a Run "b".
            last = m.Index + m.Length;
        }
        if (last < (text ?? "").Length) target.Add(new Run(text![last..]));
    }

    /// <summary>
    /// Looks the key up through the application's resources and returns the fallback when it is
    /// missing or is not a Brush.
    /// </summary>
    private static Brush? Brush(string resourceKey, Brush? fallback)
        => Application.Current.TryFindResource(resourceKey) as Brush ?? fallback;

    /// <summary>
    /// Allows only http, https and mailto schemes, compared exactly against the Uri constants.
    /// </summary>
    private static bool IsWebUri(Uri uri)
        => uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto;
}

/// <summary>Fluent helpers for inline-rich <c>TextBlock</c>s. The delegate fills the block's inline content while
/// keeping it in an expression.</summary>
internal static class WpfBuildHelpers
{
    /// <summary>
    /// Runs the delegate on the block and returns that same block, so a TextBlock can be built and
    /// filled in a single expression.
    /// </summary>
    public static TextBlock WithInlines(this TextBlock tb, Action<TextBlock> fill)
    { fill(tb); return tb; }

    /// <summary>
    /// Touches only direct TextBlock children; other elements, such as nested panels, keep their
    /// own weight.
    /// </summary>
    public static void TextElementFontWeight(this Panel panel, FontWeight weight)
    {
        foreach (UIElement child in panel.Children)
            if (child is TextBlock tb) tb.FontWeight = weight;
    }
}
