/*
 * Contract for fetching a page by URL, with an availability flag.
 */
namespace LearningUtils.Core.Ingestion;

public interface IJsPageFetcher
{
    bool IsAvailable { get; }
    Task<JsFetchResult> FetchAsync(string url, CancellationToken ct = default);
}
