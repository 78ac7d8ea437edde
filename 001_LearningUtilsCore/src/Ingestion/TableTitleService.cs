namespace LearningUtils.Core.Ingestion;

public class TableTitleService
{
    private static Exception Todo() => new NotImplementedException("Add files and web pages to a notebook: ingestion, chunks, embeddings, contents");
}
