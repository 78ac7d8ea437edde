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

    /// <summary>Collapses every branch below this node; this node stays open.</summary>
    public void CollapseAll()
    {
        foreach (var c in Children) { c.IsCollapsed = !c.IsLeaf; c.CollapseAll(); }
    }

    public void ExpandAll()
    {
        IsCollapsed = false;
        foreach (var c in Children) c.ExpandAll();
    }
}
