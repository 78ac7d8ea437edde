using LearningUtils.Core.AI;
using LearningUtils.Core.Ingestion.Extractors;
using LearningUtils.Core.Models;
using LearningUtils.Core.Persistence;

namespace LearningUtils.Core.Ingestion;

/// <summary>
/// Adds a file or a web page to a notebook: extracts its text, cuts it into chunks, titles its
/// tables, embeds the chunks and builds its table of contents. The file is saved in one step at
/// the end, so a failure leaves nothing behind. Without the AI engines the file is still added,
/// with untitled tables, no embeddings and contents without summaries.
/// </summary>
public class IngestionService
{
    private readonly LearningUtilsDbContext _db;
    private readonly DocumentExtractionService _extraction;
    private readonly WebContentFetcher _web;
    private readonly TextChunker _chunker;
    private readonly IAIProvider _ai;
    private readonly TableTitleService _tables;
    private readonly EnrichmentService _enrichment;
    private readonly TocService _toc;

    public IngestionService(LearningUtilsDbContext db, DocumentExtractionService extraction, WebContentFetcher web,
        TextChunker chunker, IAIProvider ai, TableTitleService tables, EnrichmentService enrichment, TocService toc)
    {
        _db = db;
        _extraction = extraction;
        _web = web;
        _chunker = chunker;
        _ai = ai;
        _tables = tables;
        _enrichment = enrichment;
        _toc = toc;
    }

    /// <summary>Throws <see cref="ExtractionException"/> for an unsupported or unreadable file.</summary>
    public async Task<NotebookFile> AddFileAsync(Guid notebookId, string fileName, byte[] data, IProgress<string>? status = null, CancellationToken ct = default)
    {
        status?.Report("Extracting…");
        var text = await _extraction.ExtractAsync(fileName, data, ct);
        return await AddAsync(notebookId, fileName, text, status, ct);
    }

    /// <summary>Named by the page title, else the URL; throws <see cref="ExtractionException"/> when the page cannot be loaded.</summary>
    public async Task<NotebookFile> AddUrlAsync(Guid notebookId, string url, IProgress<string>? status = null, CancellationToken ct = default)
    {
        status?.Report("Extracting…");
        var (title, text) = await _web.FetchAsync(url, ct);
        return await AddAsync(notebookId, title, text, status, ct);
    }

    private async Task<NotebookFile> AddAsync(Guid notebookId, string name, string text, IProgress<string>? status, CancellationToken ct)
    {
        var notebook = await _db.Notebooks.FindAsync([notebookId], ct) ?? throw new InvalidOperationException("Notebook not found.");
        var chunks = _chunker.Split(text);
        var modelReady = await _ai.EnsureReadyAsync(ct);
        // Titles go in before embedding, so the vectors cover them too.
        if (modelReady) await _tables.TitleTablesAsync(chunks, ct);

        status?.Report("Embedding…");
        await _enrichment.EmbedAsync(chunks, ct);

        status?.Report("Building contents…");
        var file = new NotebookFile
        {
            NotebookId = notebookId,
            OriginalName = name,
            ExtractedText = text,
            TableOfContents = modelReady ? await _toc.BuildAsync(chunks, ct) : TocService.Outline(chunks),
            Chunks = chunks,
        };
        _db.Files.Add(file);
        notebook.UpdatedAt = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);
        status?.Report("Ready");
        return file;
    }
}
