namespace LearningUtils.Core.Artifacts;

/// <summary>A node of a mind map; the app's layout writes the size and position members.</summary>
public class MindmapNode
{
    public string Text { get; set; } = "";
    /// <summary>0 is the root.</summary>
    public int Depth { get; set; }
    /// <summary>Shared by a top-level branch and everything under it.</summary>
    public int ColorIndex { get; set; }
    public List<MindmapNode> Children { get; } = new();
    public bool IsCollapsed { get; set; }
    public bool IsLeaf => Children.Count == 0;
    public IEnumerable<MindmapNode> VisibleChildren => IsCollapsed ? [] : Children;

    public double Width { get; set; }
    public double Height { get; set; }
    public double SubtreeHeight { get; set; }
    public double CenterX { get; set; }
    public double CenterY { get; set; }

    /// <summary>Collapses every branch below this node; this node stays open so its first level still shows.</summary>
    public void CollapseAll()
    {
        foreach (var c in Children) { c.IsCollapsed = !c.IsLeaf; c.CollapseAll(); }
    }

    public void ExpandAll()
    {
        IsCollapsed = false;
        foreach (var c in Children) c.ExpandAll();
    }

    /// <summary>
    /// Reads the MindmapPrompts format: the first '# ' line is the root, then '- ' bullets with two spaces
    /// of indent a level. Other lines (prose, code fences) are skipped.
    /// </summary>
    public static MindmapNode Parse(string markdown)
    {
        MindmapNode? root = null;
        // path[d] is the latest node at depth d, the parent for a bullet one level deeper.
        var path = new List<MindmapNode>();
        foreach (var raw in markdown.Split('\n'))
        {
            var line = raw.TrimEnd();
            var text = line.TrimStart();
            if (root is null)
            {
                if (text.StartsWith("# ")) path.Add(root = new MindmapNode { Text = text[2..].Trim() });
                continue;
            }
            if (!text.StartsWith("- ")) continue;
            // A bullet indented deeper than one level below the previous one hangs under that previous one.
            var depth = Math.Min((line.Length - text.Length) / 2 + 1, path.Count);
            var parent = path[depth - 1];
            var node = new MindmapNode { Text = text[2..].Trim(), Depth = depth, ColorIndex = depth == 1 ? root.Children.Count : parent.ColorIndex };
            parent.Children.Add(node);
            path.RemoveRange(depth, path.Count - depth);
            path.Add(node);
        }
        return root ?? throw new FormatException("The mind map has no root: the model's answer has no '# Topic' line.");
    }
}
