namespace LearningUtils.Core.Citations;

public class CitationService
{
    public CitationService(HttpClient http) { }
}
