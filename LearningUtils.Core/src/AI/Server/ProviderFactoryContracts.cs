/*
 * Factory contracts that return the chat or embedding provider, plus a server role enum.
 */
using LearningUtils.Core.Embeddings;

namespace LearningUtils.Core.AI.Server;

public interface IAIProviderFactory
{
    IAIProvider Create();
}

public interface IEmbeddingProviderFactory
{
    IEmbeddingProvider Create();
}

public enum ServerRole { Chat, Embedding }
