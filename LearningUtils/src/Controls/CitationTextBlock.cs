/*
 * Renders text in which bracketed numbers such as "[3]" become hyperlinks, but only when Sources
 * holds an item with that Index. Clicking a link opens CitationPopover at the mouse. A change to
 * CitationText, a newly assigned Sources value, or a change inside an observable Sources
 * collection each calls Rebuild, which clears Inlines and regenerates them from scratch. The
 * collection handler is attached in OnSourcesChanged and again on Loaded, and detached on
 * Unloaded.
 */
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using LearningUtils.ViewModels;


namespace LearningUtils.Controls;

/// <summary>
/// 把"[1] [2] [3]"这类引用编号渲染成可点击的弹出链接，点了弹出来源全文预览。
/// </summary>
/// <remarks>
/// CitationText 或 Sources（含集合内容）变化时整体重建 Inlines。
/// </remarks>
public sealed class CitationTextBlock : TextBlock
{
    /// <summary>
    /// Group 1 captures the digit run inside the brackets: "[12]" yields "12", while "[a]" and "[]"
    /// do not match.
    /// </summary>
    private static readonly Regex CiteRe = new(@"\[(\d+)\]", RegexOptions.Compiled);

    public CitationTextBlock()
    {
        FontSize = ChatTypography.FontSize;  // 与笔记本问答的 Markdown 气泡一致
        // The Sources collection is watched only while loaded, so a collection that outlives this
        // block does not keep it alive; a reload watches it again and catches up.
        Loaded += (_, _) =>
        {
            if (Sources is INotifyCollectionChanged col)
            {
                // Removing before adding keeps a single handler when OnSourcesChanged has already
                // attached one or Loaded fires again.
                col.CollectionChanged -= OnSourcesCollectionChanged;
                col.CollectionChanged += OnSourcesCollectionChanged;
            }
            Rebuild();
        };
        Unloaded += (_, _) => { if (Sources is INotifyCollectionChanged col) col.CollectionChanged -= OnSourcesCollectionChanged; };
    }

    public static readonly DependencyProperty CitationTextProperty = DependencyProperty.Register(
        nameof(CitationText), typeof(string), typeof(CitationTextBlock),
        new PropertyMetadata("", (d, _) => ((CitationTextBlock)d).Rebuild()));

    public string CitationText
    {
        get => (string)GetValue(CitationTextProperty);
        set => SetValue(CitationTextProperty, value);
    }

    public static readonly DependencyProperty SourcesProperty = DependencyProperty.Register(
        nameof(Sources), typeof(IEnumerable<SourceItem>), typeof(CitationTextBlock),
        new PropertyMetadata(null, OnSourcesChanged));

    public IEnumerable<SourceItem>? Sources
    {
        get => (IEnumerable<SourceItem>?)GetValue(SourcesProperty);
        set => SetValue(SourcesProperty, value);
    }

    private static void OnSourcesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var cb = (CitationTextBlock)d;
        // Moves the handler from the old collection to the new one, so the old collection no
        // longer triggers rebuilds.
        if (e.OldValue is INotifyCollectionChanged oldCol) oldCol.CollectionChanged -= cb.OnSourcesCollectionChanged;
        if (e.NewValue is INotifyCollectionChanged newCol) newCol.CollectionChanged += cb.OnSourcesCollectionChanged;
        cb.Rebuild();
    }

    private void OnSourcesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Rebuild();

    private void Rebuild()
    {
        Inlines.Clear();
        var text = CitationText ?? "";
        if (text.Length == 0) return;

        // GroupBy keeps the first item for each Index, so duplicate indexes do not make
        // ToDictionary throw. With two sources at Index 2, only the earlier one is linked.
        var byIndex = (Sources ?? Enumerable.Empty<SourceItem>())
            .GroupBy(s => s.Index)
            .ToDictionary(g => g.Key, g => g.First());

        // Null when the theme has no such key; links then fall back to this block's Foreground.
        var linkBrush = Application.Current.TryFindResource("AccentTextFillColorPrimaryBrush") as Brush;
        int cursor = 0;
        foreach (Match m in CiteRe.Matches(text))
        {
            // A number with no matching source, or a digit run too long for int, stays plain
            // text, because cursor is not advanced and the match is copied with the next gap.
            if (!int.TryParse(m.Groups[1].Value, out var index) || !byIndex.TryGetValue(index, out var source)) continue;

            // Emits the plain text between the last link and this match, including any skipped,
            // unlinked citations.
            if (m.Index > cursor)
                Inlines.Add(new Run(text.Substring(cursor, m.Index - cursor)));

            // Setting TextDecorations to null removes the underline that a Hyperlink draws by
            // default.
            var link = new Hyperlink(new Run(m.Value))
            {
                Foreground = linkBrush ?? Foreground,
                TextDecorations = null,
                ToolTip = source.FileName,
                Cursor = Cursors.Hand
            };
            link.Click += (_, _) => CitationPopover.Show(source, null);
            Inlines.Add(link);

            cursor = m.Index + m.Length;
        }
        // Example: "See [1] and [9]" with only source 1 gives Run "See ", link "[1]", cursor 7,
        // then tail " and [9]". When cursor is 0, no link was made and the whole text becomes one
        // Run.
        if (cursor < text.Length)
            Inlines.Add(new Run(cursor == 0 ? text : text.Substring(cursor)));
    }
}
