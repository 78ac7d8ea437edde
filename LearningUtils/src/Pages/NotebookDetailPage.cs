/*
 * Page for one notebook, with a session list and the current session's chat transcript bound to
 * NotebookDetailViewModel. The transcript scrolls to the end when messages change (except while
 * history is loading) or when the chat asks for it. On Loaded it pins both column heights and
 * loads the notebook whose id navigation currently holds; on Unloaded it detaches the view model.
 * Other handlers cover Enter-to-send, inline session rename, and source cards that open a preview
 * below the card.
 */
using LearningUtils.Services;
using LearningUtils.ViewModels;
using Page = System.Windows.Controls.Page;
using TextBox = Wpf.Ui.Controls.TextBox;


namespace LearningUtils.Pages;

/// <summary>
/// 「笔记本详情」——左栏会话列表 + 右栏当前会话的对话记录。
/// </summary>
public partial class NotebookDetailPage : Page
{
    private readonly NotebookDetailViewModel _viewModel;

    public NotebookDetailPage(NotebookDetailViewModel viewModel, AppNavigation navigation)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        _viewModel.Chat.Messages.CollectionChanged += (_, _) =>
        {
            // Skipped while history is loading, so bulk-loaded messages do not trigger one scroll
            // each.
            if (!_viewModel.Chat.IsLoadingHistory)
                TranscriptScroll.ScrollToEnd();
        };
        _viewModel.Chat.ScrollToEndRequested += () => TranscriptScroll.ScrollToEnd();
        Loaded += async (_, _) =>
        {
            PinHeightToHost();
            // Matches only a non-null id; with no current notebook, nothing is loaded.
            if (navigation.CurrentNotebookId is { } id)
                await viewModel.LoadAsync(id);
        };
        Unloaded += (_, _) => viewModel.Detach();
    }

    /// <summary>把笔记本区高度钉到「窗口高度 − 主区顶部 − 底部边距」——会话列表 / 对话区都有滚动，固定后各自在内部滚动。</summary>
    private void PinHeightToHost()
    {
        var window = System.Windows.Window.GetWindow(this);
        if (window is null) return;
        void Apply()
        {
            try
            {
                // Both hosts get the same height, so the session list and the chat scroll
                // internally side by side. For example, a 1000-pixel window with BodyGrid's top at
                // 100 gives 884 each.
                var p = BodyGrid.TranslatePoint(new System.Windows.Point(0, 0), window);
                var h = window.ActualHeight - p.Y - 16;
                if (h > 160)
                {
                    ChatHost.Height = h;
                    SessionsHost.Height = h;
                }
            }
            catch
            {
                // ignore
            }
        }
        Apply();
        // Deferred so the measurement happens after layout reflects the new window size.
        System.Windows.SizeChangedEventHandler onResize = (_, _) => Dispatcher.BeginInvoke(Apply, System.Windows.Threading.DispatcherPriority.Loaded);
        window.SizeChanged += onResize;
        // Released when the page unloads, so the window keeps no page alive; the next Loaded
        // subscribes again.
        void Release(object sender, System.Windows.RoutedEventArgs e) { window.SizeChanged -= onResize; Unloaded -= Release; }
        Unloaded += Release;
        Dispatcher.BeginInvoke(Apply, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>输入区快捷键：不带 Shift 的 Enter 发送；Shift+Enter 插入换行（利用 TextBox.AcceptsReturn 行为）。</summary>
    private void OnComposerKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter &&
            (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) == 0)
        {
            // Marking the event handled stops AcceptsReturn from inserting a newline. Sending
            // happens only when the command allows it.
            e.Handled = true;
            if (_viewModel.Chat.SendCommand.CanExecute(null))
                _viewModel.Chat.SendCommand.Execute(null);
        }
    }

    /// <summary>重命名编辑框一旦出现就立刻聚焦并全选——保证不点输入框也能直接打字 / Esc / Enter。</summary>
    private void OnRenameVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        if (sender is System.Windows.Controls.TextBox tb && tb.IsVisible)
        {
            // Dispatcher 让出一拍，避免立刻抢焦点被系统丢弃
            tb.Dispatcher.BeginInvoke(new Action(() =>
            {
                tb.Focus();
                tb.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    /// <summary>编辑框键盘事件——Enter 提交、Esc 取消。</summary>
    private void OnRenameKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox { DataContext: SessionItem item }) return;
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            e.Handled = true;
            // Fire-and-forget: the task is discarded, so the key handler returns at once.
            _ = _viewModel.Sessions.CommitRenameAsync(item);
        }
        else if (e.Key == System.Windows.Input.Key.Escape)
        {
            e.Handled = true;
            _viewModel.Sessions.CancelRename(item);
        }
    }

    /// <summary>Source card under an answer: shows the cited source's full text below the card.</summary>
    private void OnSourceCardClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Passing the card makes the popup open below it, whereas inline citation links open at
        // the mouse.
        if (sender is System.Windows.FrameworkElement { DataContext: SourceItem source } card)
            Controls.CitationPopover.Show(source, card);
    }

    /// <summary>编辑框失焦 = 自动提交（与 Windows 资源管理器重命名行为一致）。</summary>
    private void OnRenameLostFocus(object sender, System.Windows.RoutedEventArgs e)
    {
        // The IsEditing check lets focus loss on an item that is no longer editing pass without
        // committing.
        if (sender is System.Windows.Controls.TextBox { DataContext: SessionItem item } && item.IsEditing)
            _ = _viewModel.Sessions.CommitRenameAsync(item);
    }

}
