/*
 * Contracts for OCR of PNG page bytes into word boxes, and for extracting text from raw bytes per
 * file extension.
 */
namespace LearningUtils.Core.Ingestion.Extractors;

public interface IOcrEngine
{
    bool IsAvailable { get; }
    Task<IReadOnlyList<WordBox>> RecognizeAsync(byte[] pagePng, CancellationToken ct = default);
}

public interface ITextExtractor
{
    IReadOnlyCollection<string> Extensions { get; }
    Task<string> ExtractAsync(byte[] data, CancellationToken ct = default);
}
