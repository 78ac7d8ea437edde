using System.Text.Json;
using LearningUtils.Core.Configuration;
using Microsoft.Extensions.Options;

namespace LearningUtils.Core.Models;

/// <summary>Lists and downloads the GGUF files of a model-hub repository ("owner/name").</summary>
public class ModelDownloadService(HttpClient http, IOptions<AppSettings> options)
{
    private string Hub => options.Value.Llama.ModelHubUrl.TrimEnd('/');

    public async Task<IReadOnlyList<string>> ListGgufFilesAsync(string repoId, CancellationToken ct = default)
    {
        using var doc = JsonDocument.Parse(await http.GetStringAsync($"{Hub}/api/models/{repoId}", ct));
        return doc.RootElement.GetProperty("siblings").EnumerateArray()
            .Select(s => s.GetProperty("rfilename").GetString()!)
            .Where(f => f.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>Downloads one file into <paramref name="destinationFolder"/> and returns its full path.</summary>
    public async Task<string> DownloadAsync(string repoId, string fileName, string destinationFolder,
        IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(destinationFolder);
        var path = Path.Combine(destinationFolder, Path.GetFileName(fileName));
        // Written under a temporary name, so an interrupted download never looks like a model.
        var partial = path + ".part";
        await DownloadFileAsync(http, $"{Hub}/{repoId}/resolve/main/{fileName}", partial, progress, ct);
        File.Move(partial, path, overwrite: true);
        return path;
    }

    /// <summary>Streams <paramref name="url"/> into the file at <paramref name="path"/>, reporting the bytes received.</summary>
    internal static async Task DownloadFileAsync(HttpClient http, string url, string path,
        IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        var total = resp.Content.Headers.ContentLength;
        await using var source = await resp.Content.ReadAsStreamAsync(ct);
        await using var target = File.Create(path);
        var buffer = new byte[81920];
        long received = 0;
        int n;
        while ((n = await source.ReadAsync(buffer, ct)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, n), ct);
            received += n;
            progress?.Report(new DownloadProgress(received, total));
        }
    }
}
