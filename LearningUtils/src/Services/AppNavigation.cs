namespace LearningUtils.Services;

/// <summary>
/// Carries the selected notebook id to the notebook detail page and forwards
/// navigation requests to the action registered by the main window. This
/// service never navigates on its own.
/// </summary>
public sealed class AppNavigation
{
    /// <summary>The notebook the detail page should show. Set by OpenNotebook before navigating.</summary>
    public Guid? CurrentNotebookId { get; private set; }

    /// <summary>
    /// When true, the next detail page load should open straight into adding
    /// sources — set by OpenNotebook's promptAddSources.
    /// </summary>
    public bool PromptAddSources { get; set; }

    /// <summary>
    /// Assigned by the main window. Invoked when a page needs to switch the main
    /// content area; the destination is identified by its page type.
    /// </summary>
    public Action<Type>? NavigateAction { get; set; }

    /// <summary>Set the notebook then invoke the registered navigation action.</summary>
    public void OpenNotebook(Guid id, Type detailPageType, bool promptAddSources = false)
    {
        // Set before navigating so the detail page reads the new id when it loads.
        CurrentNotebookId = id;
        // Overwritten on every open, so a true left from an earlier call does not carry over.
        PromptAddSources = promptAddSources;
        // With no action registered nothing navigates, but the id and flag above are still
        // updated.
        NavigateAction?.Invoke(detailPageType);
    }

    /// <summary>Invoke the registered navigation action for <paramref name="pageType"/> without changing the current notebook.</summary>
    public void Navigate(Type pageType) => NavigateAction?.Invoke(pageType);
}
