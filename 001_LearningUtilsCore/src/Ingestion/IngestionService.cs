using LearningUtils.Core.Models;

namespace LearningUtils.Core.Ingestion;

public class IngestionService
{
    public Task<NotebookFile> AddFileAsync(Guid notebookId, string fileName, byte[] data, IProgress<string>? status = null, CancellationToken ct = default) =>
        throw new NotImplementedException("Add files and web pages to a notebook: ingestion, chunks, embeddings, contents");
    public Task<NotebookFile> AddUrlAsync(Guid notebookId, string url, IProgress<string>? status = null, CancellationToken ct = default) =>
        throw new NotImplementedException("Add files and web pages to a notebook: ingestion, chunks, embeddings, contents");
}
