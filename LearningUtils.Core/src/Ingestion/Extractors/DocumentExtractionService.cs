/*
 * Routes each file to a text extractor chosen by its extension, compared case-insensitively. The
 * constructor builds the lookup table once, and an extension that is claimed twice keeps the
 * extractor registered last. Extraction failures come back wrapped in ExtractionException, except
 * cancellation.
 */
namespace LearningUtils.Core.Ingestion.Extractors;

/// <summary>
/// Turns an uploaded file into plain text by dispatching to the extractor
/// registered for its extension.
/// </summary>
public sealed class DocumentExtractionService
{
    private readonly Dictionary<string, ITextExtractor> _byExtension;

    public DocumentExtractionService(IEnumerable<ITextExtractor> extractors)
    {
        _byExtension = new Dictionary<string, ITextExtractor>(StringComparer.OrdinalIgnoreCase);
        foreach (var extractor in extractors)
        {
            foreach (var extension in extractor.Extensions)
            {
                _byExtension[extension] = extractor;
            }
        }
    }

    public IReadOnlyCollection<string> SupportedExtensions => _byExtension.Keys;

    public bool CanExtract(string fileName) =>
        _byExtension.ContainsKey(Path.GetExtension(fileName));

    public async Task<string> ExtractAsync(string fileName, byte[] data, CancellationToken ct = default)
    {
        var extension = Path.GetExtension(fileName);
        // Path.GetExtension keeps the leading dot and gives an empty string for a name with no
        // extension, so such names land here.
        if (!_byExtension.TryGetValue(extension, out var extractor))
        {
            throw new ExtractionException($"Unsupported file type: {extension}", null);
        }

        try
        {
            return await extractor.ExtractAsync(data, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through unwrapped, so callers can tell a cancelled upload from
            // an unreadable file.
            throw;
        }
        catch (Exception ex)
        {
            throw new ExtractionException($"Could not read file: {fileName}", ex);
        }
    }
}
