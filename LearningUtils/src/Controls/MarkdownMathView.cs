using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Wpf.Ui.Appearance;

namespace LearningUtils.Controls;

// Renders Markdown + math in a WebView2 that shares one user-data environment across all
// instances. The WebView2 only starts once this control is loaded + visible so cards in
// off-screen tabs don't each spawn a browser process.
public sealed class MarkdownMathView : UserControl
{
    public static readonly DependencyProperty MarkdownProperty =
        DependencyProperty.Register(nameof(Markdown), typeof(string), typeof(MarkdownMathView),
            new PropertyMetadata("", OnInputChanged));

    public static readonly DependencyProperty SourcesProperty =
        DependencyProperty.Register(nameof(Sources), typeof(IEnumerable<LearningUtils.ViewModels.SourceItem>), typeof(MarkdownMathView),
            new PropertyMetadata(null, OnSourcesChanged));

    public static readonly DependencyProperty AutoSizeHeightProperty =
        DependencyProperty.Register(nameof(AutoSizeHeight), typeof(bool), typeof(MarkdownMathView),
            new PropertyMetadata(true, OnAutoSizeHeightChanged));

    public string Markdown { get => (string)GetValue(MarkdownProperty); set => SetValue(MarkdownProperty, value); }
    public IEnumerable<LearningUtils.ViewModels.SourceItem>? Sources { get => (IEnumerable<LearningUtils.ViewModels.SourceItem>?)GetValue(SourcesProperty); set => SetValue(SourcesProperty, value); }

    // AutoSizeHeight == true (chat bubbles): the page reports its content height and this
    // control takes that height. Otherwise the content fills its parent.
    public bool AutoSizeHeight { get => (bool)GetValue(AutoSizeHeightProperty); set => SetValue(AutoSizeHeightProperty, value); }

    private static void OnAutoSizeHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (MarkdownMathView)d;
        // Turning autosize off drops the Height set from earlier height messages so the control
        // can fill its parent again.
        if (e.NewValue is bool on && !on)
            control.ClearValue(HeightProperty);
        control.InvalidateMeasure();
        control.ApplyScrollMode();
    }

    // Fill-mode cards scroll the content themselves; autosize cards must NOT — they size to
    // the content and the parent scrolls.
    private void ApplyScrollMode()
    {
        // Before the page is ready this does nothing; the navigation handler applies the mode once
        // it loads.
        if (!_coreReady) return;
        string scrollable = AutoSizeHeight ? "false" : "true";
        // The existence check avoids a script error if the page does not define setScrollable.
        _ = _web.CoreWebView2.ExecuteScriptAsync($"window.setScrollable && window.setScrollable({scrollable});");
    }

    private static readonly string UserDataFolder = Path.Combine(
        Path.GetTempPath(), "LearningUtils.WebView2");

    private static Task<CoreWebView2Environment>? _envTask;

    // Visuals: WebView2 plus a loading indicator covering it until the first render.
    private readonly Microsoft.Web.WebView2.Wpf.WebView2 _web = new Microsoft.Web.WebView2.Wpf.WebView2();
    private readonly Grid _root = new Grid();
    private readonly FrameworkElement _loading;
    private bool _coreReady;
    private bool _coreStarting;
    private bool _pendingRender;
    private bool _firstRendered;
    private bool _fellBack;
    private DispatcherTimer? _watchdog;

    public MarkdownMathView()
    {
        _loading = BuildLoadingIndicator();
        _root.Children.Add(_web);
        _root.Children.Add(_loading);
        Content = _root;
        _web.DefaultBackgroundColor = System.Drawing.Color.Transparent;

        // The core only starts while the control is both loaded and visible, so hidden cards never
        // spawn a browser.
        Loaded += (_, _) => { if (IsVisible) StartCore(); };
        IsVisibleChanged += (_, e) => { if (e.NewValue is bool on && on) StartCore(); };

        // Watch WPF-UI Appearance for theme changes and re-tint the embedded page in place. The
        // theme and Sources subscriptions are taken on each load and dropped on unload, catching
        // up with what changed in between.
        Loaded += (_, _) =>
        {
            ApplicationThemeManager.Changed -= OnAppThemeChanged;
            ApplicationThemeManager.Changed += OnAppThemeChanged;
            ApplyColorScheme();
            if (Sources is System.Collections.Specialized.INotifyCollectionChanged nc)
            {
                nc.CollectionChanged -= OnSourcesCollectionChanged;
                nc.CollectionChanged += OnSourcesCollectionChanged;
                QueueRender();
            }
        };
        Unloaded += (_, _) =>
        {
            ApplicationThemeManager.Changed -= OnAppThemeChanged;
            if (Sources is System.Collections.Specialized.INotifyCollectionChanged nc)
                nc.CollectionChanged -= OnSourcesCollectionChanged;
        };
    }

    private static Task<CoreWebView2Environment> GetEnvironmentAsync()
    {
        // Every instance shares one environment task, so the user-data folder is created and the
        // environment started only once per process. A faulted task stays cached, and every later
        // EnsureCoreAsync then falls back to plain text.
        if (_envTask == null)
        {
            Directory.CreateDirectory(UserDataFolder);
            _envTask = CoreWebView2Environment.CreateAsync(null, UserDataFolder, null);
        }
        return _envTask;
    }

    // Warm the shared CoreWebView2Environment ahead of any chat card mounting.
    public static Task PrewarmAsync() => GetEnvironmentAsync();

    // Drive the WebView2's emulated prefers-color-scheme from the application theme so the
    // rendered markdown picks the right colors.
    private void OnAppThemeChanged(ApplicationTheme theme, System.Windows.Media.Color accent) => ApplyColorScheme();

    private void ApplyColorScheme()
    {
        // Same as the scroll mode: skipped until ready, then applied from the navigation handler.
        if (!_coreReady) return;
        _web.CoreWebView2.Profile.PreferredColorScheme = ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Dark
            ? CoreWebView2PreferredColorScheme.Dark
            : CoreWebView2PreferredColorScheme.Light;
    }

    private static void OnInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((MarkdownMathView)d).QueueRender();

    private static void OnSourcesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (MarkdownMathView)d;
        if (e.OldValue is System.Collections.Specialized.INotifyCollectionChanged oldObservable)
            oldObservable.CollectionChanged -= control.OnSourcesCollectionChanged;
        if (e.NewValue is System.Collections.Specialized.INotifyCollectionChanged newObservable)
            newObservable.CollectionChanged += control.OnSourcesCollectionChanged;
        control.QueueRender();
    }

    private void OnSourcesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => QueueRender();

    // Coalesce multiple Markdown/Sources property changes into one render per dispatcher
    // tick — WPF can fire both during a single data binding.
    private bool _renderQueued;

    private void QueueRender()
    {
        // Only one render is queued per dispatcher pass; the queued callback reads the current
        // property values, so the latest Markdown and Sources win.
        if (_renderQueued)
            return;
        _renderQueued = true;
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            _renderQueued = false;
            _ = RenderAsync();
        }), DispatcherPriority.Background);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        var desired = base.MeasureOverride(constraint);
        // An unbounded width falls back to a fixed default width.
        double w = double.IsInfinity(constraint.Width) ? 720.0 : constraint.Width;
        // Autosize, or an unbounded height where filling is impossible, uses the height measured
        // from the current Height value.
        if (AutoSizeHeight || double.IsInfinity(constraint.Height))
            return new Size(w, desired.Height);
        // Fill mode: take exactly the constraint height so the content doesn't oversize
        // past the viewport.
        return new Size(w, constraint.Height);
    }

    private void StartCore()
    {
        // Both Loaded and IsVisibleChanged call this, so the flags keep it to a single start
        // attempt; after a fallback it never starts again.
        if (_coreReady || _coreStarting || _fellBack) return;
        StartWatchdog();
        _ = EnsureCoreAsync();
    }

    private void StartWatchdog()
    {
        // Only one watchdog runs at a time. If nothing has rendered within 5 seconds it falls
        // back; a tick after the first render just stops the timer.
        if (_firstRendered || _fellBack || _watchdog != null) return;
        _watchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _watchdog.Tick += (_, _) =>
        {
            if (!_firstRendered && !_fellBack)
            {
                FallBackToPlain();
                return;
            }

            StopWatchdog();
        };
        _watchdog.Start();
    }

    private void StopWatchdog()
    {
        _watchdog?.Stop();
        _watchdog = null;
    }

    // If the WebView2 core or content never initialises (blocked WebView2 runtime on the target
    // PC), show the markdown as plain text rather than an empty/endless-spinner bubble.
    private void FallBackToPlain()
    {
        if (_fellBack) return;
        _fellBack = true;
        StopWatchdog();
        // Clears any height taken from the page, so the plain text block sizes to its own text.
        ClearValue(HeightProperty);
        _root.Children.Clear();
        var plain = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = ChatTypography.FontSize
        };
        // Bound rather than copied, so Markdown that changes later (streamed text) still shows.
        plain.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(Markdown)) { Source = this });
        _root.Children.Add(plain);
    }

    private async Task EnsureCoreAsync()
    {
        if (_coreReady || _coreStarting || _fellBack) return;
        _coreStarting = true;
        try
        {
            var env = await GetEnvironmentAsync();
            await _web.EnsureCoreWebView2Async(env);
            var folder = Path.Combine(AppContext.BaseDirectory, "Assets", "MarkdownMath");
            _web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "appassets.local", folder, CoreWebView2HostResourceAccessKind.Allow);
            _web.CoreWebView2.WebMessageReceived += OnWebMessage;
            _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            _web.Source = new Uri("https://appassets.local/index.html");
            _web.NavigationCompleted += async (_, e) =>
            {
                if (!e.IsSuccess)
                {
                    FallBackToPlain();
                    return;
                }
                // Readiness is set only once the page has loaded, not when the core is created,
                // because every script call relies on functions that index.html defines.
                _coreReady = true;
                ApplyColorScheme();
                ApplyScrollMode();
                // Replays a render that was requested while the core was starting; RenderAsync
                // only sets _pendingRender when it finds the core not ready.
                if (_pendingRender)
                    await RenderAsync();
            };
        }
        catch
        {
            FallBackToPlain();
        }
    }

    private async Task RenderAsync()
    {
        if (_fellBack) return;
        if (!_coreReady)
        {
            // Renders requested before the page loads are not lost: the navigation handler picks
            // this flag up and renders the current Markdown and Sources then.
            _pendingRender = true;
            return;
        }

        var md = Markdown ?? "";
        // Only the citation indices are sent to the page; the full items stay here for the popover
        // lookup.
        var sourceIndices = (Sources ?? Enumerable.Empty<LearningUtils.ViewModels.SourceItem>())
            .Select(s => s.Index).ToArray();
        // Serializing to JSON yields a quoted, escaped JavaScript string literal, so quotes,
        // backslashes and newlines in the Markdown cannot break the injected script.
        string markdownJson = JsonSerializer.Serialize(md);
        string sourceIndicesJson = JsonSerializer.Serialize(sourceIndices);

        await _web.CoreWebView2.ExecuteScriptAsync(
            "var __c=document.getElementById('content'); if(__c) __c.style.fontSize='14px';");
        await _web.CoreWebView2.ExecuteScriptAsync($"window.setContent({markdownJson}, {sourceIndicesJson});");

        // First successful render hides the loading overlay
        if (!_firstRendered)
        {
            _firstRendered = true;
            StopWatchdog();
            _loading.Visibility = Visibility.Collapsed;
        }
    }

    private static FrameworkElement BuildLoadingIndicator()
    {
        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 2)
        };
        panel.Children.Add(new Wpf.Ui.Controls.ProgressRing
        {
            IsIndeterminate = true,
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, 0, 8, 0)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Rendering…",
            FontStyle = FontStyles.Italic,
            Opacity = 0.7,
            VerticalAlignment = VerticalAlignment.Center
        });
        return panel;
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        using var doc = JsonDocument.Parse(e.WebMessageAsJson);
        string? type = doc.RootElement.GetProperty("type").GetString();
        // Message types other than height, cite and wheel are ignored.
        if (type == "height")
        {
            // Sizing-only message; fill-mode cards keep their own height.
            if (!AutoSizeHeight) return;
            double height = doc.RootElement.GetProperty("height").GetDouble();
            // Guard against a 0/tiny height from a render that could not draw the content.
            if (height < 12 && !_fellBack && !string.IsNullOrWhiteSpace(Markdown))
            {
                FallBackToPlain();
                return;
            }
            // The page reports its content height in device-independent units. Four units are
            // added as slack and the result is never below 20, so a reported 100 gives 104, and a
            // reported 8 for empty Markdown gives 20.
            Height = Math.Max(20, height + 4);
        }
        else if (type == "cite")
        {
            int index = doc.RootElement.GetProperty("index").GetInt32();
            ShowCitationPopover(index);
        }
        else if (type == "wheel")
        {
            // The embedded browser swallows wheel input, so the enclosing scroll viewer never
            // sees it. The page forwards the delta; re-dispatch a synthetic wheel event from
            // this host so the surrounding views keep scrolling.
            double deltaY = doc.RootElement.GetProperty("deltaY").GetDouble();
            ForwardWheelToParent(deltaY);
        }
    }

    private void ForwardWheelToParent(double browserDeltaY)
    {
        // DOM wheel deltaY is positive-down; MouseWheelEventArgs.Delta is positive-up.
        var synthetic = new System.Windows.Input.MouseWheelEventArgs(
            System.Windows.Input.Mouse.PrimaryDevice, Environment.TickCount,
            (int)Math.Round(-browserDeltaY))
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = this,
        };
        // Raised from this control, the event bubbles to ancestor scroll viewers as if the wheel
        // had been used here.
        RaiseEvent(synthetic);
    }

    private void ShowCitationPopover(int index)
    {
        // An index with no matching source, or no Sources at all, shows nothing.
        var item = Sources?.FirstOrDefault(s => s.Index == index);
        if (item is not null)
            CitationPopover.Show(item, null);
    }
}
