namespace LearningUtils.Core.Ingestion.Extractors;

/// <summary>
/// Placeholder engine used until a real OCR implementation is wired in. Kept
/// unavailable so pages without a text layer degrade to "no text" instead of
/// failing the whole upload.
/// </summary>
public sealed class NullOcrEngine : IOcrEngine
{
    /// <summary>
    /// Always false, so callers checking availability never call recognition on this engine.
    /// </summary>
    public bool IsAvailable => false;

    public Task<IReadOnlyList<WordBox>> RecognizeAsync(byte[] pagePng, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<WordBox>>(Array.Empty<WordBox>());
}
