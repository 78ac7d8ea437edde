/*
 * Draws a MindmapNode tree onto a Canvas inside a clipping Border, and a scale-then-translate
 * transform on that Canvas gives zoom and pan. Setting Root, toggling a node, the collapse-all and
 * expand-all buttons, and palette changes all call Rebuild. Rebuild reruns MindmapLayout, clears
 * the canvas and redraws edges, then chips. Mouse input on the viewport works as one small state
 * machine: press records the start point and the node under the pointer, move pans only once a
 * threshold is passed, and release toggles that node if no drag happened. Fit scales and centers
 * the content, and _fitted stops later resizes from replacing the user's view until a refit is
 * asked for.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LearningUtils.Core.Artifacts;
using Wpf.Ui;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;
using MenuItem = System.Windows.Controls.MenuItem;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Path = System.Windows.Shapes.Path;

namespace LearningUtils.Controls.Mindmap;

/// <summary>
/// A read-only, single-root mind map, reading <see cref="Root"/>.
/// Roundish chips joined by <see cref="Path"/> curves;
/// pan/zoom, click a node header to collapse/expand a subtree, and a floating
/// toolbar. No editing. Layout and palettes come from <see cref="MindmapLayout"/>
/// / <see cref="MindmapPalette"/>.
/// </summary>
public sealed class MindmapCanvasView : UserControl
{
    /// <summary>
    /// Wheel and button zoom stay within MinZoom..MaxZoom, but Fit caps at 1.0 so it never enlarges
    /// content past natural size; Pad is the canvas margin around the layout bounds, and
    /// DragThreshold is a Manhattan distance in viewport pixels.
    /// </summary>
    private const double MinZoom = 0.3, MaxZoom = 3.0, Pad = 40, DragThreshold = 4;

    /// <summary>The tree to display; rebuilds on set.</summary>
    public static readonly DependencyProperty RootProperty = DependencyProperty.Register(
        nameof(Root), typeof(MindmapNode), typeof(MindmapCanvasView),
        new PropertyMetadata(null, (d, _) => ((MindmapCanvasView)d).Rebuild(fit: true)));

    /// <summary>
    /// The change callback fires only when a different value is assigned, so collapsing nodes
    /// inside the same tree needs its own Rebuild call, as OnUp and the toolbar do.
    /// </summary>
    public MindmapNode? Root
    {
        get => (MindmapNode?)GetValue(RootProperty);
        set => SetValue(RootProperty, value);
    }

    private readonly Canvas _surface = new();
    private readonly ScaleTransform _scale = new(1, 1);
    private readonly TranslateTransform _translate = new(0, 0);
    private readonly Border _viewport;
    /// <summary>
    /// Layout-space rectangle of every visible chip; OffX and OffY subtract its origin so the
    /// content starts at Pad.
    /// </summary>
    private Rect _bounds;
    /// <summary>
    /// Layout bounds plus Pad on each side; the only size Fit uses.
    /// </summary>
    private Size _contentSize;
    /// <summary>
    /// False until a Fit succeeds; while false, SizeChanged and Loaded keep retrying Fit.
    /// </summary>
    private bool _fitted;

    // Pan / click state.
    private bool _down, _dragged;
    /// <summary>
    /// The start point and translation are captured at press so each move sets the translation from
    /// these values instead of adding per-event deltas.
    /// </summary>
    private Point _dragStart;
    private double _txStart, _tyStart;
    /// <summary>
    /// Node whose chip was under the pointer at press; OnUp toggles it.
    /// </summary>
    private MindmapNode? _pressedNode;

    public MindmapCanvasView()
    {
        // The translate is applied after the scale, so its offsets are in viewport pixels, which
        // ZoomAbout, Fit and panning all assume.
        _surface.RenderTransform = new TransformGroup { Children = { _scale, _translate } };
        // A Transparent background, unlike a null one, makes empty areas hit-testable, so panning
        // can start anywhere; ClipToBounds keeps the transformed surface inside the control.
        _viewport = new Border
        {
            ClipToBounds = true,
            Background = Brushes.Transparent,
            Child = _surface,
        };

        var grid = new Grid();
        grid.Children.Add(_viewport);
        // Added after the viewport, so the toolbar draws above the map and takes clicks where they
        // overlap.
        grid.Children.Add(BuildToolbar());
        Content = grid;

        _viewport.MouseLeftButtonDown += OnDown;
        _viewport.MouseMove += OnMove;
        _viewport.MouseLeftButtonUp += OnUp;
        _viewport.MouseWheel += OnWheel;
        _viewport.SizeChanged += (_, _) => { if (!_fitted) Fit(); };
        // Subscribed on each load and unsubscribed on unload, so the static palette event does not
        // keep this view alive; removing first keeps the handler attached once.
        Loaded += (_, _) =>
        {
            MindmapPalette.ActiveChanged -= OnPaletteChanged;
            MindmapPalette.ActiveChanged += OnPaletteChanged;
            if (!_fitted) Fit();
        };
        Unloaded += (_, _) => MindmapPalette.ActiveChanged -= OnPaletteChanged;
    }

    /// <summary>
    /// Redraws with the new colors but keeps the current zoom and pan.
    /// </summary>
    private void OnPaletteChanged() => Rebuild(fit: false);

    // ---------------- build ----------

    private void Rebuild(bool fit)
    {
        // The canvas is cleared before the null check, so a null Root leaves an empty view.
        _surface.Children.Clear();
        if (Root is null) return;

        // Layout writes sizes and centers onto the visible nodes; the methods below read those
        // values.
        _bounds = MindmapLayout.Layout(Root);
        // Content gets Pad on every side, matching the OffX/OffY shift.
        _contentSize = new Size(_bounds.Width + 2 * Pad, _bounds.Height + 2 * Pad);
        // Edges go first because later Canvas children paint on top, so chips cover the curve
        // ends.
        AddEdges(Root);
        AddNodes(Root);
        if (fit) { _fitted = false; Fit(); }
    }

    /// <summary>
    /// Maps layout coordinates to canvas coordinates; with _bounds.Y = -120 and Pad 40, layout y
    /// -120 lands at canvas y 40.
    /// </summary>
    private double OffX(double x) => x - _bounds.X + Pad;
    private double OffY(double y) => y - _bounds.Y + Pad;

    private void AddEdges(MindmapNode node)
    {
        foreach (var child in node.VisibleChildren)
        {
            // Each curve runs from the parent's right-edge midpoint to the child's left-edge
            // midpoint; both control points sit at the horizontal midpoint, giving horizontal
            // tangents at each end, e.g. p (100,50), c (300,90) gives controls (200,50) and
            // (200,90).
            var p = new Point(OffX(node.CenterX + node.Width / 2), OffY(node.CenterY));
            var c = new Point(OffX(child.CenterX - child.Width / 2), OffY(child.CenterY));
            double mid = (p.X + c.X) / 2;
            var figure = new PathFigure { StartPoint = p };
            figure.Segments.Add(new BezierSegment(
                new Point(mid, p.Y), new Point(mid, c.Y), c, true));
            // Stroke color follows the child's ColorIndex, and hit testing is off, so presses on a
            // curve reach the viewport and start a pan.
            _surface.Children.Add(new Path
            {
                Data = new PathGeometry(new[] { figure }),
                Stroke = MindmapPalette.BrushFor(child.ColorIndex),
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false,
            });
            // Recursing only through VisibleChildren means collapsed subtrees get no edges, the
            // same set the layout positions.
            AddEdges(child);
        }
    }

    private void AddNodes(MindmapNode node)
    {
        // Preorder: a parent chip is added before its children's.
        _surface.Children.Add(BuildChip(node));
        foreach (var child in node.VisibleChildren) AddNodes(child);
    }

    // Chip: root = palette-color pill + white
    // text; others = rounded rect with a tinted fill, a stroke in the
    // palette color, and primary text. Wrapping + MaxWidth = node.Width.
    private FrameworkElement BuildChip(MindmapNode node)
    {
        // The root is recognised by Depth 0, matching how MindmapLayout picks the root style.
        bool isRoot = node.Depth == 0;
        var color = MindmapPalette.ColorFor(node.ColorIndex);
        double fontSize = MindmapLayout.FontSizeFor(node);

        // The application resources must contain TextFillColorPrimaryBrush, because FindResource
        // throws when a key is not found.
        var label = new TextBlock
        {
            Text = node.Text,
            FontSize = fontSize,
            FontWeight = isRoot ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = node.Width,
            Foreground = isRoot
                ? Brushes.White
                : (Brush)Application.Current.FindResource("TextFillColorPrimaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        };
        // Tag links the chip back to its node for FindNode; the root gets a pill, with corner
        // radius half its height, and other chips get the palette color at alpha 38 of 255 as
        // fill.
        var border = new Border
        {
            Width = node.Width,
            Height = node.Height,
            CornerRadius = new CornerRadius(isRoot ? node.Height / 2 : 8),
            Background = isRoot ? new SolidColorBrush(color) : new SolidColorBrush(WithAlpha(color, 38)),
            BorderBrush = new SolidColorBrush(color),
            BorderThickness = new Thickness(isRoot ? 0 : 1.5),
            Child = label,
            Tag = node,
            Cursor = node.Children.Count > 0 ? Cursors.Hand : Cursors.Arrow,
        };
        // Uses Children.Count, all children whether visible or not, so the tooltip counts hidden
        // children too.
        if (node.Children.Count > 0)
            border.ToolTip = node.IsCollapsed ? $"Expand {node.Children.Count}" : "Collapse";

        // Layout stores centers, so half the size is subtracted to get the top-left corner.
        Canvas.SetLeft(border, OffX(node.CenterX - node.Width / 2));
        Canvas.SetTop(border, OffY(node.CenterY - node.Height / 2));

        if (node.Children.Count > 0 && node.IsCollapsed) AddBadge(node, color);

        return border;
    }

    private void AddBadge(MindmapNode node, Color color)
    {
        var badge = new Border
        {
            Height = 16,
            MinWidth = 16,
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(color),
            Padding = new Thickness(4, 0, 4, 0),
            Child = new TextBlock
            {
                Text = $"+{node.Children.Count}",
                FontSize = 10,
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            },
            IsHitTestVisible = false,
        };
        // The 16-pixel badge sits on the chip's right-edge midpoint: 8 up from the center line and
        // 6 left of the edge.
        Canvas.SetLeft(badge, OffX(node.CenterX + node.Width / 2) - 6);
        Canvas.SetTop(badge, OffY(node.CenterY) - 8);
        _surface.Children.Add(badge);
    }

    private static Color WithAlpha(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);

    // ---------------- pan / click / zoom ----------------

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        _down = true;
        _dragged = false;
        _dragStart = e.GetPosition(_viewport);
        _txStart = _translate.X;
        _tyStart = _translate.Y;
        // OriginalSource is the innermost element hit, often the label TextBlock, so FindNode
        // walks up to the tagged chip.
        _pressedNode = FindNode(e.OriginalSource as DependencyObject);
        // Capture keeps move and release events coming to the viewport even when the pointer
        // leaves it mid-drag.
        _viewport.CaptureMouse();
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        if (!_down) return;
        var p = e.GetPosition(_viewport);
        double dx = p.X - _dragStart.X, dy = p.Y - _dragStart.Y;
        // A drag starts once |dx|+|dy| exceeds 4, e.g. dx 3 and dy 2 give 5; it stays a drag until
        // the next press.
        if (!_dragged && (Math.Abs(dx) + Math.Abs(dy)) > DragThreshold) _dragged = true;
        if (!_dragged) return;
        _translate.X = _txStart + dx;
        _translate.Y = _tyStart + dy;
    }

    private void OnUp(object sender, MouseButtonEventArgs e)
    {
        // Capture is released and state reset before any rebuild.
        _viewport.ReleaseMouseCapture();
        _down = false;
        // A toggle needs no drag and a pressed chip with children; the release position is not
        // checked.
        if (!_dragged && _pressedNode is { Children.Count: > 0 } node)
        {
            node.IsCollapsed = !node.IsCollapsed;
            Rebuild(fit: false);
        }
        _pressedNode = null;
    }

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        // Each wheel event scales by a fixed 1.12 or its inverse, whatever the size of Delta.
        double step = e.Delta > 0 ? 1.12 : 1.0 / 1.12;
        ZoomAbout(e.GetPosition(_viewport), Math.Clamp(_scale.ScaleX * step, MinZoom, MaxZoom));
        e.Handled = true;
    }

    private void ZoomAbout(Point pivot, double newScale)
    {
        // Keeps the content point under the pivot fixed: pivot x 200, translate 0, scale 1 to 1.12
        // gives translate -24, and 200×1.12−24 is still 200.
        double s = newScale / _scale.ScaleX;
        _translate.X = pivot.X - s * (pivot.X - _translate.X);
        _translate.Y = pivot.Y - s * (pivot.Y - _translate.Y);
        _scale.ScaleX = _scale.ScaleY = newScale;
    }

    private MindmapNode? FindNode(DependencyObject? src)
    {
        // The walk stops at _surface, so Tags on ancestors outside the map are never read.
        while (src is not null && !ReferenceEquals(src, _surface))
        {
            if (src is FrameworkElement fe && fe.Tag is MindmapNode node) return node;
            src = VisualTreeHelper.GetParent(src);
        }
        return null;
    }

    private void Fit()
    {
        // Returning here leaves _fitted false, so a later SizeChanged or Loaded tries again.
        if (Root is null || _viewport.ActualWidth <= 0 || _contentSize.Width <= 0) return;
        // Uses 92% of the smaller ratio; viewport 800×600 and content 1000×400 give 0.8×0.92 =
        // 0.736, then translate (32, 152.8) centers it.
        double scale = Math.Min(_viewport.ActualWidth / _contentSize.Width,
                                _viewport.ActualHeight / _contentSize.Height) * 0.92;
        scale = Math.Clamp(scale, MinZoom, 1.0);
        _scale.ScaleX = _scale.ScaleY = scale;
        _translate.X = (_viewport.ActualWidth - _contentSize.Width * scale) / 2;
        _translate.Y = (_viewport.ActualHeight - _contentSize.Height * scale) / 2;
        _fitted = true;
    }

    /// <summary>
    /// Toolbar zoom pivots on the viewport center.
    /// </summary>
    private void ZoomBy(double factor) =>
        ZoomAbout(new Point(_viewport.ActualWidth / 2, _viewport.ActualHeight / 2),
                  Math.Clamp(_scale.ScaleX * factor, MinZoom, MaxZoom));

    // ---------------- toolbar (top-right) ----------------

    private FrameworkElement BuildToolbar()
    {
        var bar = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Vertical,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 8, 0),
        };
        bar.Children.Add(ToolButton(SymbolRegular.ZoomIn24, "Zoom in", () => ZoomBy(1.2)));
        bar.Children.Add(ToolButton(SymbolRegular.ZoomOut24, "Zoom out", () => ZoomBy(1 / 1.2)));
        bar.Children.Add(ToolButton(SymbolRegular.FitPage24, "Fit to view", () => { _fitted = false; Fit(); }));
        // Collapse and expand change the layout size a lot, so both refit.
        bar.Children.Add(ToolButton(SymbolRegular.ChevronCircleUp24, "Collapse all",
            () => { Root?.CollapseAll(); Rebuild(fit: true); }));
        bar.Children.Add(ToolButton(SymbolRegular.ChevronCircleDown24, "Expand all",
            () => { Root?.ExpandAll(); Rebuild(fit: true); }));
        bar.Children.Add(BuildPaletteButton());
        return bar;
    }

    private static Button ToolButton(SymbolRegular icon, string tip, Action onClick)
    {
        var b = new Button { Icon = new SymbolIcon { Symbol = icon }, Appearance = ControlAppearance.Secondary };
        b.Padding = new Thickness(8);
        b.Margin = new Thickness(0, 4, 0, 0);
        b.ToolTip = tip;
        b.Click += (_, _) => onClick();
        return b;
    }

    private Button BuildPaletteButton()
    {
        var menu = new ContextMenu();
        // Each item calls SetActive, whose ActiveChanged event makes every loaded view redraw.
        foreach (var kind in MindmapPalette.All)
        {
            menu.Items.Add(new MenuItem
            {
                Header = kind.ToString(),
                Command = new RelayClick(() => MindmapPalette.SetActive(kind)),
            });
        }
        // The empty action is a placeholder, and the next line attaches the handler that opens the
        // menu.
        var btn = ToolButton(SymbolRegular.Palette24, "Palette", () => { });
        btn.Click += (_, _) => { menu.PlacementTarget = btn; menu.IsOpen = true; };
        return btn;
    }

    /// <summary>
    /// Minimal ICommand: CanExecute always returns true, and CanExecuteChanged has empty accessors,
    /// so it is never raised.
    /// </summary>
    private sealed class RelayClick : System.Windows.Input.ICommand
    {
        private readonly Action _run;
        public RelayClick(Action run) => _run = run;
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? p) => true;
        public void Execute(object? p) => _run();
    }
}
