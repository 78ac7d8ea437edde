/*
 * Decodes the bytes as UTF-8 unless a byte order mark indicates another encoding, and returns the
 * whole text without trimming.
 */
using System.Text;

namespace LearningUtils.Core.Ingestion.Extractors;

public sealed class TxtReader : ITextExtractor
{
    public IReadOnlyCollection<string> Extensions { get; } = new[] { ".txt" };

    public Task<string> ExtractAsync(byte[] data, CancellationToken ct = default)
    {
        using var stream = new MemoryStream(data);
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return Task.FromResult(reader.ReadToEnd());
    }
}
