using System.Windows.Controls;
using LearningUtils.Pages;
using LearningUtils.Services;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;

namespace LearningUtils;

/// <summary>The shell: a navigation list on the left and a frame showing one DI-resolved page.</summary>
public partial class MainWindow : FluentWindow
{
    private readonly IServiceProvider _services;
    private bool _syncingList;

    public MainWindow(IServiceProvider services, AppNavigation navigation)
    {
        InitializeComponent();
        _services = services;
        navigation.NavigateAction = Navigate;
        // The list is the only way back, so the journal is dropped and old pages are freed.
        ContentFrame.Navigated += (_, _) => { while (ContentFrame.CanGoBack) ContentFrame.RemoveBackEntry(); };
        Navigate(typeof(NotebookListPage));
    }

    private void Navigate(Type pageType)
    {
        ContentFrame.Navigate(_services.GetRequiredService(pageType));
        // Mirror the page in the list; the detail page has no entry, so Notebooks stays clickable.
        _syncingList = true;
        NavList.SelectedItem = NavList.Items.OfType<ListBoxItem>().FirstOrDefault(i => (Type)i.Tag == pageType);
        _syncingList = false;
    }

    private void OnNavSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_syncingList && NavList.SelectedItem is ListBoxItem { Tag: Type pageType })
            Navigate(pageType);
    }
}
