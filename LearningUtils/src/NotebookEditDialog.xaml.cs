/*
 * Modal dialog that loads a notebook's name, icon and accent into its controls and returns the
 * edited values through properties once Save sets DialogResult.
 */
using System.Windows;
using LearningUtils.Theming;
using Wpf.Ui.Controls;

namespace LearningUtils;

/// <summary>Edits a notebook's name, icon (a NotebookVisuals.IconChoices key) and accent 0–7.</summary>
public partial class NotebookEditDialog : FluentWindow
{
    public NotebookEditDialog(string name, string? icon, int accentIndex)
    {
        InitializeComponent();
        NameBox.Text = name;
        IconList.ItemsSource = NotebookVisuals.IconChoices;
        // An icon key that is null or matches no choice leaves the list unselected, and IconKey
        // then reports null.
        IconList.SelectedItem = NotebookVisuals.IconChoices.FirstOrDefault(c => c.Name == icon);
        // The swatch list holds PaletteSize brushes in accent order, so the selected index is the
        // accent number itself.
        AccentList.ItemsSource = Enumerable.Range(0, NotebookVisuals.PaletteSize).Select(i => NotebookVisuals.AccentBrush(i, Guid.Empty)).ToList();
        AccentList.SelectedIndex = accentIndex;
    }

    /// <summary>
    /// The name is trimmed, so an entry of only spaces comes back empty.
    /// </summary>
    public string NotebookName => NameBox.Text.Trim();
    /// <summary>Null keeps the id-derived icon.</summary>
    public string? IconKey => (IconList.SelectedItem as NotebookVisuals.IconChoice)?.Name;
    public int? AccentIndex => AccentList.SelectedIndex >= 0 ? AccentList.SelectedIndex : null;

    private void OnSave(object sender, RoutedEventArgs e) => DialogResult = true;
}
