using System.Windows;
using Wpf.Ui.Controls;

namespace LearningUtils;

/// <summary>A modal one-line text prompt.</summary>
public partial class InputDialog : FluentWindow
{
    public InputDialog() { InitializeComponent(); }

    /// <summary>Shows the prompt over the main window; returns the text, or null on cancel.</summary>
    public static Task<string?> ShowAsync(string title, string label, string initialValue)
    {
        var dialog = new InputDialog { Title = title };
        if (Application.Current.MainWindow is { IsVisible: true } owner) dialog.Owner = owner;
        else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.PromptText.Text = label;
        dialog.InputBox.Text = initialValue;
        dialog.Loaded += (_, _) => { dialog.InputBox.Focus(); dialog.InputBox.SelectAll(); };
        return Task.FromResult(dialog.ShowDialog() == true ? dialog.InputBox.Text : null);
    }

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
}
