namespace LearningUtils.Core.AI;

/// <summary>
/// Stages of answering a chat question.
/// </summary>
public enum ChatPhase { Understanding, Searching, Condensing, Writing }

public interface IAIProvider
{
    string Name { get; }
    bool IsAvailable { get; }
    /// <summary>
    /// Returns false when the provider can't be made ready, for example when no model is
    /// configured.
    /// </summary>
    Task<bool> EnsureReadyAsync(CancellationToken ct = default);

    /// <summary>
    /// Maximum source characters to feed a single prompt.
    /// </summary>
    int MaxChunkCharacters { get; }

    Task<string> GenerateAsync(string prompt, string instructions, int? maxTokensHint = null, CancellationToken ct = default);
    /// <summary>
    /// Each item is the whole reply so far, not only the newest piece.
    /// </summary>
    IAsyncEnumerable<string> GenerateStreamAsync(string prompt, string instructions, int? maxTokensHint = null, CancellationToken ct = default);

    /// <summary>
    /// Streams a reply given prior conversation turns. Lets the chat model see
    /// what was asked before instead of treating each message in isolation.
    /// </summary>
    IAsyncEnumerable<string> GenerateChatStreamAsync(
        IReadOnlyList<(string Role, string Content)> history,
        string prompt, string instructions, int? maxTokensHint = null, CancellationToken ct = default);
}
