/*
 * Builds and opens a one-off popup that previews a cited source: a bold "[index] file name"
 * heading above a read-only, scrollable copy of the source text. Brushes are looked up in the
 * application's theme resources, with fixed fallbacks when a key is missing. The popup opens below
 * the given element, or at the mouse pointer when no element is passed. Because StaysOpen is
 * false, a click outside closes it.
 */
using LearningUtils.ViewModels;


namespace LearningUtils.Controls;

internal static class CitationPopover
{
    /// <summary>
    /// placementTarget null means the popup opens at the mouse point; otherwise it opens below that
    /// element.
    /// </summary>
    public static void Show(SourceItem source, System.Windows.UIElement? placementTarget = null)
    {
        System.Windows.Media.Brush primary = FindResource("TextFillColorPrimaryBrush", System.Windows.Media.Brushes.Black);
        System.Windows.Media.Brush surface = FindResource("SolidBackgroundFillColorSecondaryBrush", System.Windows.Media.Brushes.White);
        System.Windows.Media.Brush stroke  = FindResource("CardStrokeColorDefaultBrush",            System.Windows.Media.Brushes.Gray);

        var stack = new System.Windows.Controls.StackPanel { MaxWidth = 420, Margin = new System.Windows.Thickness(12) };
        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = $"[{source.Index}] {source.FileName}",
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = primary,
            Margin = new System.Windows.Thickness(0, 0, 0, 8)
        });
        // Prefers FullText, falling back to Snippet when FullText is null, empty or whitespace. A
        // borderless read-only TextBox keeps the text selectable and scrolls it past 360 pixels of
        // height.
        stack.Children.Add(new System.Windows.Controls.TextBox
        {
            Text = string.IsNullOrWhiteSpace(source.FullText) ? source.Snippet : source.FullText,
            IsReadOnly = true,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            BorderThickness = new System.Windows.Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            Foreground = primary,
            MaxHeight = 360,
            MinWidth = 360,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
        });

        // IsOpen is the last assignment in the initializer, so placement, target and content are
        // all set before the popup is shown.
        var popup = new System.Windows.Controls.Primitives.Popup
        {
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade,
            Placement = placementTarget is null
                ? System.Windows.Controls.Primitives.PlacementMode.MousePoint
                : System.Windows.Controls.Primitives.PlacementMode.Bottom,
            PlacementTarget = placementTarget,
            Child = new System.Windows.Controls.Border
            {
                Background = surface,
                BorderBrush = stroke,
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(8),
                Child = stack
            },
            IsOpen = true
        };

        // A missing key gives null, and the "as" cast turns a non-brush value into null; in both
        // cases the fallback brush is used.
        System.Windows.Media.Brush FindResource(string key, System.Windows.Media.Brush fallback) =>
            System.Windows.Application.Current.TryFindResource(key) as System.Windows.Media.Brush ?? fallback;
    }
}
