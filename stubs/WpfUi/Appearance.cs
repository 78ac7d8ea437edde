// Part of the WPF-UI stand-in (see WpfUi.cs).
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme { Unknown, Dark, Light, HighContrast }

public delegate void ThemeChangedEvent(ApplicationTheme currentApplicationTheme, Color systemAccent);

// The stand-in always uses the light theme, so Changed never fires.
public static class ApplicationThemeManager
{
    public static event ThemeChangedEvent? Changed { add { } remove { } }

    public static ApplicationTheme GetAppTheme() => ApplicationTheme.Light;
}

public static class SystemThemeWatcher
{
    public static void Watch(Window window, WindowBackdropType backgroundEffect = WindowBackdropType.Mica,
        bool updateAccents = true, bool forceBackground = false) { }
}
