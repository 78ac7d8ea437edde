/*
 * Settings page bound to SettingsViewModel. Each Loaded refreshes engine and accelerator status
 * and caps the scroll area at the window's remaining height, so settings scroll inside the page;
 * Unloaded detaches the page from the view model. The cap is re-measured on window resize until
 * the page unloads.
 */
using LearningUtils.ViewModels;
using Page = System.Windows.Controls.Page;


namespace LearningUtils.Pages;

public partial class SettingsPage : Page
{
    public SettingsPage(SettingsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // 进页时拉一次引擎状态
        Loaded += (_, _) =>
        {
            viewModel.RefreshStatus();
            viewModel.RefreshAccelerator();   // 顺便同步加速器提示
            PinScrollHeightToHost();  // 铺满剩余高度 + 不出页级滚动条
        };
        // 离开时把自己从单例 VM 上摘下来
        Unloaded += (_, _) => viewModel.Detach();
    }

    /// <summary>把滚动区最大高度钉到「窗口高度 − 面板顶部」——正文在内部滚动，不出页级滚动条。</summary>
    private void PinScrollHeightToHost()
    {
        var window = System.Windows.Window.GetWindow(this);
        if (window is null) return;
        void Apply()
        {
            try
            {
                // 面板顶部到窗口底部的可视距离
                var p = RootScroll.TranslatePoint(new System.Windows.Point(0, 0), window);
                // No bottom margin is subtracted here, unlike the other pages. MaxHeight rather
                // than Height lets short content stay compact.
                var h = window.ActualHeight - p.Y;
                // Heights of 120 or less are ignored, keeping the last cap while the window is
                // tiny or not laid out.
                if (h > 120) RootScroll.MaxHeight = h;
            }
            catch
            {
                // ignore
            }
        }
        Apply();
        // Deferred so the cap is measured after layout settles for the new window size.
        System.Windows.SizeChangedEventHandler onResize = (_, _) => Dispatcher.BeginInvoke(Apply, System.Windows.Threading.DispatcherPriority.Loaded);
        window.SizeChanged += onResize;
        // Released when the page unloads, so the window keeps no page alive; the next Loaded
        // subscribes again.
        void Release(object sender, System.Windows.RoutedEventArgs e) { window.SizeChanged -= onResize; Unloaded -= Release; }
        Unloaded += Release;
        Dispatcher.BeginInvoke(Apply, System.Windows.Threading.DispatcherPriority.Loaded);
    }

}
