using LearningUtils.Core.Models;
using Microsoft.Extensions.Logging;

namespace LearningUtils.Core.AI.Server;

public class LlamaServerBinary
{
    public LlamaServerBinary(HttpClient http, ILogger<LlamaServerBinary> logger) { }

    public Task<string> EnsureAsync(string installRoot, string version, IProgress<DownloadProgress>? progress, CancellationToken ct) =>
        throw new NotImplementedException("Local AI engine: llama-server host, binary, stand-in, model downloads");
}
