/*
 * Maps the configured backend to a chat or embedding provider. Only LocalServer returns a
 * provider, and each call gives back the same injected instance. Every other backend value throws
 * NotSupportedException. Backend is read on every Create call rather than once at construction.
 */
using LearningUtils.Core.Configuration;
using LearningUtils.Core.Embeddings;
using Microsoft.Extensions.Options;

namespace LearningUtils.Core.AI.Server;

/// <summary>Resolves which chat / embedding backend the user has configured.</summary>
public sealed class ProviderFactory : IAIProviderFactory, IEmbeddingProviderFactory
{
    private readonly LlamaServerProvider _localChat;
    private readonly LlamaServerEmbeddingProvider _localEmbed;
    private readonly LlamaSettings _settings;

    public ProviderFactory(
        LlamaServerProvider localChat,
        LlamaServerEmbeddingProvider localEmbed,
        IOptions<AppSettings> settings)
    {
        _localChat = localChat;
        _localEmbed = localEmbed;
        _settings = settings.Value.Llama;
    }

    /// <summary>
    /// These are explicit interface implementations, so Create is reachable only through an
    /// IAIProviderFactory or IEmbeddingProviderFactory reference.
    /// </summary>
    IAIProvider IAIProviderFactory.Create() => _settings.Backend switch
    {
        AiBackend.LocalServer => _localChat,
        _ => throw CloudNotConfigured(_settings.Backend)
    };

    IEmbeddingProvider IEmbeddingProviderFactory.Create() => _settings.Backend switch
    {
        AiBackend.LocalServer => _localEmbed,
        _ => throw CloudNotConfigured(_settings.Backend)
    };

    private static NotSupportedException CloudNotConfigured(AiBackend backend) =>
        new($"The {backend} cloud backend is not implemented yet. Configure an API key and a cloud provider, " +
            $"or set Backend to LocalServer to use the bundled llama.cpp engine.");
}
