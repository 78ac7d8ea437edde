namespace LearningUtils.Core.Ingestion;

/// <summary>Used when no browser engine is available: pages are read as served.</summary>
public class NullJsPageFetcher : IJsPageFetcher
{
    public bool IsAvailable => false;

    public Task<JsFetchResult> FetchAsync(string url, CancellationToken ct = default) =>
        Task.FromResult(new JsFetchResult(false, "", url));
}
