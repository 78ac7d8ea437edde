/*
 * Page for the source library, bound to CitationsViewModel. On each Loaded it re-reads the
 * provider and pins BodyArea's height to the space left in the window, re-measuring on every
 * window resize until it unloads. The bulk-add button opens a modal BulkUrlsWindow and hands its
 * Urls to the view model only when the dialog is confirmed.
 */
using LearningUtils.ViewModels;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using Page = System.Windows.Controls.Page;


namespace LearningUtils.Pages;

/// <summary>
/// 「来源库」——查看来源库，并可批量添加 URL。
/// </summary>
public partial class CitationsPage : Page
{
    private readonly CitationsViewModel _viewModel;
    public CitationsPage(CitationsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // 切回本页时重读一次配置
        Loaded += (_, _) =>
        {
            viewModel.RefreshProvider();
            PinBodyHeightToHost();  // 铺满剩余高度
        };
    }

    /// <summary>把正文区高度钉到「窗口高度 − 正文区顶部 − 底部边距」——卡片撑满可用高度。</summary>
    private void PinBodyHeightToHost()
    {
        var window = System.Windows.Window.GetWindow(this);
        if (window is null) return;
        void Apply()
        {
            try
            {
                // 用窗口坐标测量"正文区顶部"
                var p = BodyArea.TranslatePoint(new System.Windows.Point(0, 0), window);
                // Example: a 900-pixel window with BodyArea's top at 120 gives h = 764. Heights of
                // 160 or less are ignored, so a tiny or not-yet-laid-out window keeps the previous
                // height.
                var h = window.ActualHeight - p.Y - 16;  // 正文区顶部到窗口底部的距离，扣掉该页的底部边距 16
                if (h > 160) BodyArea.Height = h;
            }
            catch
            {
                // ignore
            }
        }
        Apply();
        // Deferred to Loaded priority so the measurement runs after layout has moved BodyArea for
        // the new window size.
        System.Windows.SizeChangedEventHandler onResize = (_, _) => Dispatcher.BeginInvoke(Apply, System.Windows.Threading.DispatcherPriority.Loaded);
        window.SizeChanged += onResize;
        // Released when the page unloads, so the window keeps no page alive; the next Loaded
        // subscribes again.
        void Release(object sender, System.Windows.RoutedEventArgs e) { window.SizeChanged -= onResize; Unloaded -= Release; }
        Unloaded += Release;
        // A second pass after layout settles corrects the immediate Apply, which may have measured
        // stale positions.
        Dispatcher.BeginInvoke(Apply, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>批量加 URL：弹出一个窗格，确认后把填入的 URL 交给来源库。</summary>
    private void OnAddMultipleUrls(object sender, System.Windows.RoutedEventArgs e)
    {
        var window = new BulkUrlsWindow { Owner = System.Windows.Window.GetWindow(this) };
        // ShowDialog returns false or null when the dialog is cancelled or closed, and nothing is
        // added.
        if (window.ShowDialog() == true)
        {
            _viewModel.AddBulkUrls(window.Urls);
        }
    }

}
