namespace LearningUtils.Core.Ingestion.Extractors;

public static class TableReconstructor
{
    public static string Reconstruct(IReadOnlyList<WordBox> words) => throw new NotImplementedException("Add files and web pages to a notebook: ingestion, chunks, embeddings, contents");
}
