/*
 * Backends a configuration can select; ProviderFactory serves only LocalServer.
 */
namespace LearningUtils.Core.Configuration;

public enum AiBackend { LocalServer, Claude, Gemini, OpenAI }
