using LearningUtils.Core.Configuration;
using LearningUtils.Core.Retrieval;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LearningUtils.Core.AI;

public class AIService
{
    public AIService(IAIProvider provider, IOptions<AppSettings> options, ILogger<AIService> logger) { }

    public Task<QueryIntent> ClassifyIntentAsync(string question, IReadOnlyList<(string Role, string Content)> history, CancellationToken ct = default) =>
        throw new NotImplementedException("Chat with a notebook: AIService, cited answers");
    public Task<string> RewriteQueryAsync(string question, IReadOnlyList<(string Role, string Content)> history, CancellationToken ct = default) =>
        throw new NotImplementedException("Chat with a notebook: AIService, cited answers");
    public Task<string?> HydeAsync(string question, CancellationToken ct = default) =>
        throw new NotImplementedException("Chat with a notebook: AIService, cited answers");
    public Task<IReadOnlyList<int>?> RerankAsync(string question, IReadOnlyList<string> passages, int keepTop, CancellationToken ct = default) =>
        throw new NotImplementedException("Chat with a notebook: AIService, cited answers");
    public Task<string> ChatAsync(IReadOnlyList<ChatContextChunk> chunks, IReadOnlyList<(string Role, string Content)> history, string question,
        QueryIntent intent, Action<ChatPhase>? onPhase, Action<string>? onProgress, CancellationToken ct = default) =>
        throw new NotImplementedException("Chat with a notebook: AIService, cited answers");
}
