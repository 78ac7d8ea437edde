// Part of the WPF-UI stand-in (see WpfUi.cs).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public enum WindowBackdropType { None, Auto, Mica, Acrylic, Tabbed }

public enum ControlAppearance { Primary, Secondary, Info, Dark, Light, Danger, Success, Caution, Transparent }

/// <summary>
/// A plain Window in this stub, whereas WPF-UI's FluentWindow also extends its content into the
/// title bar and applies the chosen backdrop.
/// </summary>
public class FluentWindow : Window;

/// <summary>
/// Adds nothing to the WPF TextBox in this stub, unlike WPF-UI's TextBox, which adds placeholder
/// text, an icon and a clear button.
/// </summary>
public class TextBox : System.Windows.Controls.TextBox;

// Styled by Themes/Generic.xaml: the Icon sits left of the Content; Appearance picks the colours.
public class Button : System.Windows.Controls.Button
{
    static Button() => DefaultStyleKeyProperty.OverrideMetadata(typeof(Button), new FrameworkPropertyMetadata(typeof(Button)));

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(IconElement), typeof(Button), new PropertyMetadata(null));

    public static readonly DependencyProperty AppearanceProperty =
        DependencyProperty.Register(nameof(Appearance), typeof(ControlAppearance), typeof(Button),
            new PropertyMetadata(ControlAppearance.Secondary));

    public IconElement? Icon { get => (IconElement?)GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public ControlAppearance Appearance { get => (ControlAppearance)GetValue(AppearanceProperty); set => SetValue(AppearanceProperty, value); }
}

// Styled by Themes/Generic.xaml: an arc that rotates while IsIndeterminate.
public class ProgressRing : Control
{
    static ProgressRing() => DefaultStyleKeyProperty.OverrideMetadata(typeof(ProgressRing), new FrameworkPropertyMetadata(typeof(ProgressRing)));

    public static readonly DependencyProperty IsIndeterminateProperty =
        DependencyProperty.Register(nameof(IsIndeterminate), typeof(bool), typeof(ProgressRing), new PropertyMetadata(false));

    public bool IsIndeterminate { get => (bool)GetValue(IsIndeterminateProperty); set => SetValue(IsIndeterminateProperty, value); }
}

// An element that draws one child; Foreground is inherited like a TextBlock's.
public abstract class IconElement : FrameworkElement
{
    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(typeof(IconElement));

    private readonly UIElement _child;

    protected IconElement(UIElement child)
    {
        _child = child;
        AddVisualChild(child);
    }

    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _child;

    protected override Size MeasureOverride(Size availableSize)
    {
        _child.Measure(availableSize);
        return _child.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _child.Arrange(new Rect(finalSize));
        return finalSize;
    }
}

public class FontIcon : IconElement
{
    public static readonly DependencyProperty FontSizeProperty =
        DependencyProperty.Register(nameof(FontSize), typeof(double), typeof(FontIcon),
            new PropertyMetadata(16.0, (d, e) => ((FontIcon)d).Text.FontSize = (double)e.NewValue));

    public FontIcon() : this(new TextBlock()) { }

    private FontIcon(TextBlock text) : base(text)
    {
        Text = text;
        text.FontFamily = new FontFamily("Segoe UI Emoji, Segoe UI Symbol, Segoe UI");
        text.FontSize = 16;
        text.TextAlignment = TextAlignment.Center;
        text.VerticalAlignment = VerticalAlignment.Center;
    }

    protected TextBlock Text { get; }

    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
}

// Shows a short text (mostly an emoji) for its symbol instead of the Fluent icon font.
public class SymbolIcon : FontIcon
{
    public static readonly DependencyProperty SymbolProperty =
        DependencyProperty.Register(nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
            new PropertyMetadata(default(SymbolRegular), (d, e) => ((SymbolIcon)d).Text.Text = Glyph((SymbolRegular)e.NewValue)));

    public SymbolIcon() => Text.Text = Glyph(Symbol);

    public SymbolRegular Symbol { get => (SymbolRegular)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }

    private static string Glyph(SymbolRegular symbol) => symbol switch
    {
        SymbolRegular.Atom24 => "⚛", SymbolRegular.Beaker24 => "🧪", SymbolRegular.Book24 => "📕",
        SymbolRegular.Brain24 => "🧠", SymbolRegular.CalendarLtr24 => "📅", SymbolRegular.Checkmark24 => "✓",
        SymbolRegular.CheckmarkCircle24 => "✅", SymbolRegular.ChevronCircleDown24 => "▼", SymbolRegular.ChevronCircleUp24 => "▲",
        SymbolRegular.Clock24 => "🕒", SymbolRegular.DataBarVertical24 => "📊", SymbolRegular.DataPie24 => "◔",
        SymbolRegular.Document24 => "📄", SymbolRegular.DocumentText24 => "📝", SymbolRegular.Fire24 => "🔥",
        SymbolRegular.FitPage24 => "⛶", SymbolRegular.Flag24 => "🚩", SymbolRegular.Flash24 => "⚡",
        SymbolRegular.Folder24 => "📁", SymbolRegular.Globe24 => "🌐", SymbolRegular.HatGraduation24 => "🎓",
        SymbolRegular.Heart24 => "❤", SymbolRegular.Info24 => "ℹ", SymbolRegular.Leaf24 => "🍃",
        SymbolRegular.LeafOne24 => "🌿", SymbolRegular.Lightbulb24 => "💡", SymbolRegular.LockClosed24 => "🔒",
        SymbolRegular.LockShield24 => "🔐", SymbolRegular.Money24 => "💰", SymbolRegular.MusicNote124 => "♪",
        SymbolRegular.PaintBrush24 => "🖌", SymbolRegular.Palette24 => "🎨", SymbolRegular.People24 => "👥",
        SymbolRegular.Person24 => "👤", SymbolRegular.Rocket24 => "🚀", SymbolRegular.Search24 => "🔍",
        SymbolRegular.Settings24 => "⚙", SymbolRegular.Shield24 => "🛡", SymbolRegular.Star24 => "★",
        SymbolRegular.Target24 => "🎯", SymbolRegular.TargetArrow24 => "🎯", SymbolRegular.TextBook24 => "📖",
        SymbolRegular.Trophy24 => "🏆", SymbolRegular.Warning24 => "⚠", SymbolRegular.Wrench24 => "🔧",
        SymbolRegular.WrenchScrewdriver24 => "🛠", SymbolRegular.ZoomIn24 => "+", SymbolRegular.ZoomOut24 => "−",
        _ => symbol.ToString()[..2],
    };
}

/// <summary>
/// Lists only the symbols this program uses; WPF-UI's SymbolRegular has many more.
/// </summary>
public enum SymbolRegular
{
    Atom24, Beaker24, Book24, Brain24, CalendarLtr24, Checkmark24, CheckmarkCircle24, ChevronCircleDown24,
    ChevronCircleUp24, Clock24, DataBarVertical24, DataPie24, Document24, DocumentText24, Fire24, FitPage24, Flag24,
    Flash24, Folder24, Globe24, HatGraduation24, Heart24, Info24, Leaf24, LeafOne24, Lightbulb24, LockClosed24,
    LockShield24, Money24, MusicNote124, PaintBrush24, Palette24, People24, Person24, Rocket24, Search24, Settings24,
    Shield24, Star24, Target24, TargetArrow24, TextBook24, Trophy24, Warning24, Wrench24, WrenchScrewdriver24, ZoomIn24,
    ZoomOut24,
}
