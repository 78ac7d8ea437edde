using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using LearningUtils.Core.Models;
using Microsoft.Extensions.Logging;

namespace LearningUtils.Core.AI.Server;

/// <summary>Finds llama.cpp's <c>llama-server</c> for a release tag, downloading it from GitHub when absent.</summary>
public class LlamaServerBinary(HttpClient http, ILogger<LlamaServerBinary> logger)
{
    private const string Releases = "https://api.github.com/repos/ggml-org/llama.cpp/releases/";

    /// <summary>Where the executable of <paramref name="version"/> lives under <paramref name="installRoot"/>.</summary>
    internal static string ExecutablePath(string installRoot, string version) =>
        Path.Combine(installRoot, version, OperatingSystem.IsWindows() ? "llama-server.exe" : "llama-server");

    /// <summary>Returns the executable's path; downloads and unzips the release ("latest" = newest) first when needed.</summary>
    public async Task<string> EnsureAsync(string installRoot, string version, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        var exe = ExecutablePath(installRoot, version);
        if (File.Exists(exe)) return exe;

        using var req = new HttpRequestMessage(HttpMethod.Get, Releases + (version == "latest" ? "latest" : "tags/" + version));
        // GitHub's API refuses requests without a User-Agent.
        req.Headers.UserAgent.ParseAdd("LearningUtils");
        using var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        using var release = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var suffix = AssetSuffix();
        var asset = release.RootElement.GetProperty("assets").EnumerateArray()
            .FirstOrDefault(a => a.GetProperty("name").GetString()!.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        if (asset.ValueKind == JsonValueKind.Undefined)
            throw new InvalidOperationException($"llama.cpp release '{version}' has no '*{suffix}' build.");

        var zip = Path.Combine(installRoot, version + ".zip");
        var unpacked = Path.Combine(installRoot, version + ".unpacked");
        Directory.CreateDirectory(installRoot);
        logger.LogInformation("Downloading {Asset}", asset.GetProperty("name").GetString());
        await ModelDownloadService.DownloadFileAsync(http, asset.GetProperty("browser_download_url").GetString()!, zip, progress, ct);
        if (Directory.Exists(unpacked)) Directory.Delete(unpacked, true);
        ZipFile.ExtractToDirectory(zip, unpacked);
        // Some builds keep the binaries in a subfolder (build/bin), others at the top (then the whole
        // unpacked folder moves); the folder holding them becomes <version>.
        var bin = Path.GetDirectoryName(Directory.GetFiles(unpacked, Path.GetFileName(exe), SearchOption.AllDirectories).First())!;
        Directory.Move(bin, Path.GetDirectoryName(exe)!);
        if (Directory.Exists(unpacked)) Directory.Delete(unpacked, true);
        File.Delete(zip);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute);
        return exe;
    }

    /// <summary>The end of the release asset name built for this OS and architecture.</summary>
    private static string AssetSuffix()
    {
        var arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";
        // Vulkan runs on any vendor's GPU, so Windows x64 takes that build.
        if (OperatingSystem.IsWindows()) return arch == "x64" ? "-bin-win-vulkan-x64.zip" : "-bin-win-cpu-arm64.zip";
        return OperatingSystem.IsMacOS() ? $"-bin-macos-{arch}.zip" : $"-bin-ubuntu-{arch}.zip";
    }
}
