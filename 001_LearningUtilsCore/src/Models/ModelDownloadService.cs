using LearningUtils.Core.Configuration;
using Microsoft.Extensions.Options;

namespace LearningUtils.Core.Models;

public class ModelDownloadService
{
    public ModelDownloadService(HttpClient http, IOptions<AppSettings> options) { }

    public Task<IReadOnlyList<string>> ListGgufFilesAsync(string repoId, CancellationToken ct = default) =>
        throw new NotImplementedException("Local AI engine: llama-server host, binary, stand-in, model downloads");

    public Task<string> DownloadAsync(string repoId, string fileName, string destinationFolder,
        IProgress<DownloadProgress>? progress = null, CancellationToken ct = default) =>
        throw new NotImplementedException("Local AI engine: llama-server host, binary, stand-in, model downloads");
}
