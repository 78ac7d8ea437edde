// Part of the WPF-UI stand-in (see WpfUi.cs).
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Markup;

// Theme brushes the app looks up, in Windows 11 light colours whatever Theme says.
public class ThemesDictionary : ResourceDictionary
{
    public ThemesDictionary() => BrushFill.Run(this,
        ("TextFillColorPrimaryBrush", "#E4000000"),
        ("TextFillColorSecondaryBrush", "#9E000000"),
        ("SolidBackgroundFillColorSecondaryBrush", "#EEEEEE"),
        ("CardStrokeColorDefaultBrush", "#0F000000"),
        ("SubtleFillColorSecondaryBrush", "#09000000"),
        ("CardBackgroundFillColorDefaultBrush", "#B3FFFFFF"),
        ("CardBackgroundFillColorSecondaryBrush", "#80F6F6F6"),
        ("SystemFillColorSuccessBrush", "#0F7B0F"),
        ("SystemFillColorCautionBrush", "#9D5D00"),
        ("SystemFillColorCriticalBrush", "#C42B1C"),
        ("SystemFillColorSuccessBackgroundBrush", "#DFF6DD"),
        ("SystemFillColorCautionBackgroundBrush", "#FFF4CE"),
        ("SystemFillColorCriticalBackgroundBrush", "#FDE7E9"),
        ("SystemFillColorAttentionBackgroundBrush", "#80F6F6F6"));

    /// <summary>
    /// Only stored, and never read by this stub, so the brushes stay the same for every theme; in
    /// WPF-UI, setting Theme loads that theme's resource dictionary.
    /// </summary>
    public ApplicationTheme Theme { get; set; } = ApplicationTheme.Light;
}

// Accent brushes; the control styles themselves come from Themes/Generic.xaml.
public class ControlsDictionary : ResourceDictionary
{
    public ControlsDictionary() => BrushFill.Run(this,
        ("AccentTextFillColorPrimaryBrush", "#003E92"),
        ("AccentFillColorDefaultBrush", "#005FB8"),
        ("SystemFillColorAttentionBrush", "#005FB8"));
}

internal static class BrushFill
{
    public static void Run(ResourceDictionary dictionary, params (string Key, string Color)[] brushes)
    {
        foreach (var (key, color) in brushes)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            brush.Freeze();
            dictionary[key] = brush;
        }
    }
}
