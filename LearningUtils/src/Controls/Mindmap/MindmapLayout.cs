/*
 * Computes chip sizes and positions for the visible part of a MindmapNode tree, writing Width,
 * Height, SubtreeHeight, CenterX and CenterY onto the nodes. Layout runs three recursive passes in
 * a fixed order: Measure sizes chips from their text, Subtree totals those heights bottom-up, and
 * Position uses the totals to stack children centered on their parent. Every pass walks only
 * VisibleChildren, so children of collapsed nodes keep whatever geometry they last had.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using LearningUtils.Core.Artifacts;

namespace LearningUtils.Controls.Mindmap;

/// <summary>
/// Mind-map layout math:
/// 1. measure each node to wrapped, trimmed label boxes (root larger,
///    up to 4 lines; others up to 2 lines),
/// 2. assign subtree heights bottom-up,
/// 3. position chips left-to-right by depth.
/// </summary>
internal static class MindmapLayout
{
    /// <summary>
    /// Measured from the parent's center to the child's left edge: a 120-wide parent at x 0 has
    /// center 60, so its children start at 280.
    /// </summary>
    private const double HorizontalSpacing = 220;
    private const double VerticalSpacing = 14;
    private const double NodePaddingH = 14;
    private const double NodePaddingV = 6;
    private const double RootCapsulePaddingH = 18;
    private const double RootCapsulePaddingV = 10;

    private const double FontSizeRoot = 17;
    private const double FontSizeBranch = 15;
    private const double FontSizeLeaf = 13;

    private const double MaxLabelWidth = 200;
    private const double RootMaxLabelWidth = 280;

    private static readonly Typeface Face = new("Segoe UI");

    /// <summary>Run the full pipeline on a root; returns the laid-out bounds.</summary>
    public static Rect Layout(MindmapNode root)
    {
        Measure(root);
        Subtree(root);
        // The root's left edge sits at x 0 and its center at y 0, so the bounds usually have a
        // negative top.
        Position(root, leftX: 0, centerY: 0);
        var bounds = Rect.Empty;
        Accumulate(root, ref bounds);
        return bounds.IsEmpty ? new Rect(0, 0, root.Width, root.Height) : bounds;
    }

    /// <summary>Font size by depth: root, branch or leaf.</summary>
    public static double FontSizeFor(MindmapNode n) =>
        n.Depth == 0 ? FontSizeRoot : (n.IsLeaf ? FontSizeLeaf : FontSizeBranch);

    private static (double font, double maxWidth, int maxLines, double padH, double padV) Style(MindmapNode n) =>
        n.Depth == 0
            ? (FontSizeRoot, RootMaxLabelWidth, 4, RootCapsulePaddingH, RootCapsulePaddingV)
            : (FontSizeFor(n), MaxLabelWidth, 2, NodePaddingH, NodePaddingV);

    private static void Measure(MindmapNode node)
    {
        var (font, maxWidth, maxLines, padH, padV) = Style(node);
        // Null or empty text is measured as a single space, so a blank chip still gets one line of
        // height.
        string text = string.IsNullOrEmpty(node.Text) ? " " : node.Text;
        // MaxTextHeight caps the line count; a 13-point leaf allows 13×1.35×2 = 35.1, and text
        // beyond that is cut with an ellipsis.
        var fmt = new FormattedText(
            text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            Face, font, Brushes.Black, pixelsPerDip: 1.0)
        {
            MaxTextWidth = maxWidth,
            MaxTextHeight = font * 1.35 * maxLines,
            Trimming = TextTrimming.CharacterEllipsis,
        };
        // Width is clamped to 40..maxWidth; a leaf label measuring 25 becomes 40, so the chip is
        // 40+2×14 = 68 wide.
        double w = Math.Clamp(fmt.WidthIncludingTrailingWhitespace, 40, maxWidth);
        node.Width = w + 2 * padH;
        node.Height = fmt.Height + 2 * padV;

        foreach (var child in node.VisibleChildren) Measure(child);
    }

    private static double Subtree(MindmapNode node)
    {
        var visible = node.VisibleChildren.ToList();
        if (visible.Count == 0)
        {
            node.SubtreeHeight = node.Height;
            return node.SubtreeHeight;
        }
        double sum = 0;
        foreach (var child in visible) sum += Subtree(child);
        // Siblings are separated by VerticalSpacing; children of heights 30, 40 and 30 total
        // 100+2×14 = 128.
        sum += (visible.Count - 1) * VerticalSpacing;
        // Max keeps room for a parent taller than its stacked children.
        node.SubtreeHeight = Math.Max(node.Height, sum);
        return node.SubtreeHeight;
    }

    private static void Position(MindmapNode node, double leftX, double centerY)
    {
        node.CenterX = leftX + node.Width / 2;
        node.CenterY = centerY;

        var visible = node.VisibleChildren.ToList();
        if (visible.Count == 0) return;

        double childLeftX = node.CenterX + HorizontalSpacing;
        // The children's block is centered on the parent: total 128 at centerY 0 starts the cursor
        // at -64, so a first child of height 30 is centered at -49.
        double total = visible.Sum(c => c.SubtreeHeight) + (visible.Count - 1) * VerticalSpacing;
        double cursorY = centerY - total / 2;
        foreach (var child in visible)
        {
            double childCenterY = cursorY + child.SubtreeHeight / 2;
            Position(child, childLeftX, childCenterY);
            cursorY += child.SubtreeHeight + VerticalSpacing;
        }
    }

    private static void Accumulate(MindmapNode node, ref Rect bounds)
    {
        // Rebuilds each chip's rectangle from its center and size and unions it into bounds.
        var rect = new Rect(node.CenterX - node.Width / 2, node.CenterY - node.Height / 2,
                            node.Width, node.Height);
        bounds = bounds.IsEmpty ? rect : Rect.Union(bounds, rect);
        foreach (var child in node.VisibleChildren) Accumulate(child, ref bounds);
    }
}
