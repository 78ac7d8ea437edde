namespace LearningUtils.Core.Ingestion;

public class EnrichmentService
{
    private static Exception Todo() => new NotImplementedException("Add files and web pages to a notebook: ingestion, chunks, embeddings, contents");
}
