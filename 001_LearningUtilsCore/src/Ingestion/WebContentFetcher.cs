namespace LearningUtils.Core.Ingestion;

public class WebContentFetcher
{
    public WebContentFetcher(HttpClient http, IJsPageFetcher js) { }
}
