using LearningUtils.Core.Configuration;
using LearningUtils.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LearningUtils.Core.AI.Server;

public class LlamaServerHost : IDisposable
{
    public LlamaServerHost(LlamaServerBinary binary, IOptions<AppSettings> options, ILogger<LlamaServerHost> logger) { }

    public event Action? Updated;
    public bool ChatReady => false;
    public string? ChatBaseUrl => null;
    public string ChatStatus => "";
    public bool EmbeddingReady => false;
    public string? EmbeddingBaseUrl => null;
    public string EmbeddingStatus => "";
    public bool RunningOnCpu => false;
    public string LogText => "";

    public Task StartChatAsync(string modelPath, IProgress<DownloadProgress>? binProgress, CancellationToken ct) => throw new NotImplementedException("Local AI engine: llama-server host, binary, stand-in, model downloads");
    public Task ReloadChatAsync(string modelPath, IProgress<DownloadProgress>? binProgress, CancellationToken ct) => throw new NotImplementedException("Local AI engine: llama-server host, binary, stand-in, model downloads");
    public Task StartEmbeddingAsync(string modelPath, IProgress<DownloadProgress>? binProgress, CancellationToken ct) => throw new NotImplementedException("Local AI engine: llama-server host, binary, stand-in, model downloads");
    public Task ReloadEmbeddingAsync(string modelPath, IProgress<DownloadProgress>? binProgress, CancellationToken ct) => throw new NotImplementedException("Local AI engine: llama-server host, binary, stand-in, model downloads");
    public void Dispose() => Updated?.Invoke();
}
