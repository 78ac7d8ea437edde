using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LearningUtils.Core.AI;
using LearningUtils.Core.Models;
using LearningUtils.Core.Retrieval;
using Clipboard = System.Windows.Clipboard;

namespace LearningUtils.ViewModels;

/// <summary>
/// A chat bubble. A user bubble carries plain <see cref="Content"/>; an
/// assistant bubble streams RAG <see cref="PhaseLabel"/> labels first, then grows
/// its answer into <see cref="Content"/> token by token.
/// </summary>
public partial class MessageViewModel : ObservableObject
{
    /// <summary>
    /// An assistant bubble starts empty and grows as tokens arrive. A user bubble gets its text
    /// once through User().
    /// </summary>
    [ObservableProperty]
    private string _content = "";

    /// <summary>
    /// This shows retrieval progress before the first answer token arrives.
    /// </summary>
    [ObservableProperty]
    private string _phaseLabel;

    /// <summary>One-line summary of what was retrieved for this answer.</summary>
    [ObservableProperty]
    private string _retrievalSummary;

    /// <summary>Per-answer generation stats, e.g. "42 tok/s · TTFT 3.2s · 0.4s".</summary>
    [ObservableProperty]
    private string _stats;

    /// <summary>
    /// Shown on assistant bubbles when the on-device brain is on: the detected
    /// <see cref="QueryIntent"/> that shaped this answer, e.g.
    /// "✨ step-by-step · howto · plain". Null in lean mode (no intent models run).
    /// </summary>
    [ObservableProperty]
    private string _planBadge;

    /// <summary>True while this bubble is still receiving tokens.</summary>
    [ObservableProperty]
    private bool _isStreaming;

    /// <summary>True for system/error bubbles, which don't get a copy action.</summary>
    [ObservableProperty]
    private bool _isError;

    /// <summary>
    /// True when the finished answer renders through the rich Markdown path
    /// (native WPF tables, LaTeX-in-WebView2). Decided once when streaming
    /// ends — never while tokens are arriving — then frozen into <see cref="Content"/>.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RenderPlain))]
    [NotifyPropertyChangedFor(nameof(RenderNative))]
    private bool _isRich;

    /// <summary>True when the answer carries LaTeX and needs the MathJax pipeline.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RenderNative))]
    [NotifyPropertyChangedFor(nameof(RenderWeb))]
    private bool _isMath;

    /// <summary>
    /// Cards are filled by ApplySources and may later be pruned by KeepOnlyCitedSources. They are
    /// matched on SourceItem.Index against the [n] markers.
    /// </summary>
    public ObservableCollection<SourceItem> Sources { get; } = new();

    /// <summary>
    /// This is fixed at construction. FinalizeRendering checks it to leave user bubbles plain.
    /// </summary>
    public bool IsUser { get; init; }

    /// <summary>True while the bubble is still plain text (literal preview).</summary>
    public bool RenderPlain => !IsRich;

    /// <summary>True for a finished rich answer without math (WebView2-free path).</summary>
    public bool RenderNative => IsRich && !IsMath;

    /// <summary>True for a finished rich answer carrying LaTeX.</summary>
    public bool RenderWeb => IsMath;

    /// <summary>
    /// Run once when streaming completes: normalize the text and decide whether
    /// the answer earns the rich renderer (and whether it needs math support).
    /// </summary>
    public void FinalizeRendering()
    {
        // User and error bubbles stay plain. An empty answer has nothing to classify, so IsRich
        // and IsMath keep their defaults.
        if (IsUser || IsError || string.IsNullOrEmpty(Content)) return;

        // Normalization runs before both regex checks, so the signals are tested against the exact
        // text that gets rendered and frozen.
        Content = MarkdownTableNormalizer.Normalize(Content);
        IsMath = MathSignals.IsMatch(Content);
        // IsMath is set first, so any math answer is also rich. A math answer therefore shows
        // RenderWeb and never RenderNative.
        if (IsMath || RichSignals.IsMatch(Content)) IsRich = true;
    }

    /// <summary>Attaches the sources this answer was grounded in.</summary>
    public void ApplySources(IReadOnlyList<ChatSource> sources)
    {
        // Clearing first makes a second call replace the cards instead of appending to them.
        Sources.Clear();
        foreach (var s in sources)
            Sources.Add(new SourceItem(s.Index, s.FileName, s.Snippet, s.FullText ?? s.Snippet, s.IsTable ?? false));
    }

    /// <summary>
    /// Prunes the source cards to just those the answer actually cited. Retrieval
    /// feeds the model far more sources than it ever [n]-cites, and the cards
    /// under a finished answer should show provenance for what it used — the
    /// rest were reasoning context and would show as misleadingly unused cards.
    /// Runs once when streaming ends, right alongside the citation pills.
    /// </summary>
    public void KeepOnlyCitedSources()
    {
        // With no sources or no text there is nothing to match, so the existing cards are left
        // alone.
        if (Sources.Count == 0 || string.IsNullOrEmpty(Content)) return;

        // This holds the marker numbers found in Content. A number that matches no source removes
        // nothing.
        var cited = new HashSet<int>();
        // Repeated markers like "[2] … [2]" collapse in the set. Digits that overflow int fail
        // TryParse and are skipped.
        foreach (Match m in CitationMarker.Matches(Content))
            if (int.TryParse(m.Groups[1].Value, out var n)) cited.Add(n);

        // No markers at all: ambiguous — keep everything rather than zero cards.
        if (cited.Count == 0) return;

        // Walks backwards so RemoveAt never shifts an index that the loop has yet to visit.
        for (var i = Sources.Count - 1; i >= 0; i--)
            if (!cited.Contains(Sources[i].Index)) Sources.RemoveAt(i);
    }

    /// <summary>
    /// Applies the planner's intent to this answer's badge. A null plan (the
    /// fast-path case and lean mode) leaves the badge unset entirely.
    /// </summary>
    public void ApplyPlan(QueryIntent plan) =>
        PlanBadge = plan is null ? null : $"✨ {plan.Depth} · {plan.Kind} · {plan.Format}";

    /// <summary>A user (student) bubble.</summary>
    public static MessageViewModel User(string text) => new() { IsUser = true, Content = text };

    /// <summary>Fast keyword gate: does the text carry any rich block syntax?</summary>
    private static readonly Regex RichSignals = new(
        @"(^#{1,6}\s)|(```)|(\|\s*:?-{3,})|(\$)|(^\s*[-*]\s)|(\*\*)|(^\s*\d+\.\s)",
        RegexOptions.Compiled | RegexOptions.Multiline);

    /// <summary>LaTeX signals worth a MathJax pipeline (heavier than native blocks).</summary>
    private static readonly Regex MathSignals = new(@"(\$\$)|(\$[^$\n]+\$)|(\\\()|(\\\[)", RegexOptions.Compiled);

    /// <summary>Inline [n] citation markers, 1-based by prompt contract.</summary>
    private static readonly Regex CitationMarker = new(@"\[(\d+)\]", RegexOptions.Compiled);

    /// <summary>Copies the bubble's text to the clipboard.</summary>
    [RelayCommand]
    private void Copy()
    {
        // Only the final Content is copied, never PhaseLabel or Stats.
        if (string.IsNullOrEmpty(Content)) return;
        // SetText throws when another process holds the clipboard. A failed copy is dropped rather
        // than surfaced.
        try { Clipboard.SetText(Content); }
        catch { /* clipboard can be locked momentarily; ignore */ }
    }
}
