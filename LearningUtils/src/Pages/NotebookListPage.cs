/*
 * Page listing notebooks, bound to NotebookListViewModel. On each Loaded it first pins
 * ContentArea's height to the space left in the window, then awaits a refresh of the list. The
 * height is re-measured on window resize until the page unloads, and each new Loaded subscribes
 * again.
 */
using LearningUtils.ViewModels;
using Page = System.Windows.Controls.Page;


namespace LearningUtils.Pages;

/// <summary>
/// 「笔记本」——笔记本列表。
/// </summary>
public partial class NotebookListPage : Page
{
    private readonly NotebookListViewModel _viewModel;
    public NotebookListPage(NotebookListViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        Loaded += async (_, _) =>
        {
            PinContentHeightToHost();
            // Awaited inside an async void handler, so an exception from the refresh is raised on
            // the dispatcher.
            await viewModel.RefreshAsync();
        };
    }

    /// <summary>把列表面板高度钉到「窗口高度 − 列表顶部 − 底部边距」——卡片撑满可用高度，列表内部滚动。</summary>
    private void PinContentHeightToHost()
    {
        var window = System.Windows.Window.GetWindow(this);
        if (window is null) return;
        void Apply()
        {
            try
            {
                var p = ContentArea.TranslatePoint(new System.Windows.Point(0, 0), window);
                var h = window.ActualHeight - p.Y - 16;
                // Heights of 160 or less are ignored, keeping the last height for tiny or
                // not-yet-laid-out windows.
                if (h > 160) ContentArea.Height = h;
            }
            catch
            {
                // ignore
            }
        }
        Apply();
        // Deferred to Loaded priority so ContentArea's position reflects the resized layout.
        System.Windows.SizeChangedEventHandler onResize = (_, _) => Dispatcher.BeginInvoke(Apply, System.Windows.Threading.DispatcherPriority.Loaded);
        window.SizeChanged += onResize;
        // Released when the page unloads, so the window keeps no page alive; the next Loaded
        // subscribes again.
        void Release(object sender, System.Windows.RoutedEventArgs e) { window.SizeChanged -= onResize; Unloaded -= Release; }
        Unloaded += Release;
        // A second pass after layout corrects the first Apply, which may measure before the page
        // is positioned.
        Dispatcher.BeginInvoke(Apply, System.Windows.Threading.DispatcherPriority.Loaded);
    }


}
