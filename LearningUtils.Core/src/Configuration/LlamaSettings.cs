using LearningUtils.Core.AI;

namespace LearningUtils.Core.Configuration;

public class LlamaSettings
{
    /// <summary>Release tag of the `llama-server` binary to use.</summary>
    public string LlamaServerVersion { get; set; } = "latest";
    /// <summary>Base URL of the model hub that GGUF models are listed and downloaded from.</summary>
    public string ModelHubUrl { get; set; } = "https://huggingface.co";

    /// <summary>Inference backend for chat / artifacts.</summary>
    public AiBackend Backend { get; set; }
    /// <summary>Port for the chat/artifact inference server.</summary>
    public int ChatServerPort { get; set; }
    /// <summary>Port for the embedding inference server.</summary>
    public int EmbeddingServerPort { get; set; }
    public bool EnableThinking { get; set; }
    public int MainGpu { get; set; }
    public bool AutoGpuLayers { get; set; } = true;
    public bool FlashAttention { get; set; } = true;
    /// <summary>
    /// 99 is meant to exceed the layer count of typical models, so every layer is offloaded.
    /// </summary>
    public int GpuLayerCount { get; set; } = 99;
    /// <summary>Upper bound on a single chunk's text, in characters.</summary>
    public int MaxChunkCharacters { get; set; } = 8000;
    public string ModelPath { get; set; } = "";
    public string EmbeddingModelPath { get; set; } = "";
    public string ChatFormat { get; set; } = "auto";
    public int MaxTokens { get; set; } = 4096;
    public float Temperature { get; set; } = 0.3f;
    public float TopP { get; set; } = 0.95f;
    public float RepetitionPenalty { get; set; } = 1.1f;

    public string EmbeddingPoolingType { get; set; } = "mean";

    /// <summary>Whether embedded text gets the e5 "query: " / "passage: " prefixes.</summary>
    public bool UseE5Prefixes { get; set; }
    /// <summary>
    /// Sizes are unsigned, so a negative value cannot be stored here.
    /// </summary>
    public uint ContextSize { get; set; } = 32768;
    public uint BatchSize { get; set; } = 512;
    /// <summary>
    /// The defaults keep UBatchSize equal to BatchSize.
    /// </summary>
    public uint UBatchSize { get; set; } = 512;
}
