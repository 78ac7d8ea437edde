/*
 * Runs one llama-server process for chat and one for embeddings, each with its own Server state
 * object. A start stops the role's current process, makes sure the executable exists, launches it
 * on a configured or free loopback port and polls its health endpoint until it answers 200. Output
 * lines go into a per-role log that the status text and the GPU-offload check read, and each
 * status or log change raises Updated. When a ready process exits, OnExited relaunches it once;
 * another exit after that leaves a failure status with the exit code and the last log line.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using LearningUtils.Core.Configuration;
using LearningUtils.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LearningUtils.Core.AI.Server;

/// <summary>
/// Runs llama.cpp's <c>llama-server</c> on 127.0.0.1: one process per <see cref="ServerRole"/>, started on demand,
/// ready once <c>GET /health</c> answers 200, restarted once when it exits unexpectedly.
/// </summary>
public sealed class LlamaServerHost : IDisposable
{
    private readonly LlamaServerBinary _binary;
    private readonly AppSettings _settings;
    private readonly ILogger<LlamaServerHost> _logger;
    /// <summary>
    /// The 5-second timeout bounds a single health poll; a poll that times out is retried by
    /// WaitReadyAsync and does not fail the start.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly Server _chat = new(ServerRole.Chat), _embedding = new(ServerRole.Embedding);

    public LlamaServerHost(LlamaServerBinary binary, IOptions<AppSettings> options, ILogger<LlamaServerHost> logger)
    {
        _binary = binary;
        _settings = options.Value;
        _logger = logger;
    }

    /// <summary>Fires on every status, readiness or log change, on any thread.</summary>
    public event Action? Updated;
    /// <summary>
    /// These read the per-role fields without a lock; Ready is volatile, so a reader sees the
    /// latest value set by the polling or exit threads.
    /// </summary>
    public bool ChatReady => _chat.Ready;
    public string? ChatBaseUrl => _chat.BaseUrl;
    public string ChatStatus => _chat.Status;
    public bool EmbeddingReady => _embedding.Ready;
    public string? EmbeddingBaseUrl => _embedding.BaseUrl;
    public string EmbeddingStatus => _embedding.Status;
    /// <summary>True when the chat server's log says no layer was offloaded to a GPU.</summary>
    public bool RunningOnCpu => Regex.IsMatch(_chat.LogText, @"offloaded\s+0\s*/\s*\d+\s+layers");
    /// <summary>The output lines of the running servers (devices, offload), which the app parses.</summary>
    public string LogText => (_chat.LogText + _embedding.LogText).TrimEnd();

    /// <summary>
    /// Start and Reload take the same path, because StartAsync always stops the role's current
    /// process before launching the new model.
    /// </summary>
    public Task StartChatAsync(string modelPath, IProgress<DownloadProgress>? binProgress, CancellationToken ct) => StartAsync(_chat, modelPath, binProgress, ct);
    public Task ReloadChatAsync(string modelPath, IProgress<DownloadProgress>? binProgress, CancellationToken ct) => StartAsync(_chat, modelPath, binProgress, ct);
    public Task StartEmbeddingAsync(string modelPath, IProgress<DownloadProgress>? binProgress, CancellationToken ct) => StartAsync(_embedding, modelPath, binProgress, ct);
    public Task ReloadEmbeddingAsync(string modelPath, IProgress<DownloadProgress>? binProgress, CancellationToken ct) => StartAsync(_embedding, modelPath, binProgress, ct);

    /// <summary>Stops the role's process, if any, and starts it with <paramref name="modelPath"/>; the outcome is in its status.</summary>
    private async Task StartAsync(Server s, string modelPath, IProgress<DownloadProgress>? binProgress, CancellationToken ct)
    {
        // Stop clears Process first, so the Exited handler and any health loop still running for
        // the old process see that it is no longer current and leave the status alone.
        Stop(s);
        s.ModelPath = modelPath;
        // Each explicit start gets one fresh automatic restart.
        s.Recovered = false;
        try
        {
            var root = Path.Combine(_settings.DataFolder, "llama-server");
            var version = _settings.Llama.LlamaServerVersion;
            // The path is checked only to choose the status text; EnsureAsync itself downloads
            // when the file is missing.
            if (!File.Exists(LlamaServerBinary.ExecutablePath(root, version))) SetStatus(s, "Downloading AI engine…");
            s.Executable = await _binary.EnsureAsync(root, version, binProgress, ct).ConfigureAwait(false);
            SetStatus(s, "Loading model…");
            // Launch returns the process so WaitReadyAsync can tell when a later start or a stop
            // has replaced it.
            await WaitReadyAsync(s, Launch(s), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation reaches the caller; any other failure is only logged and shown as the
            // role's status.
            _logger.LogWarning(ex, "{Role} server failed to start", s.Role);
            SetStatus(s, "Failed: " + ex.Message);
        }
    }

    private Process Launch(Server s)
    {
        var llama = _settings.Llama;
        var port = s.Role == ServerRole.Chat ? llama.ChatServerPort : llama.EmbeddingServerPort;
        // A configured port of 0 means any free port: FreePort binds a loopback listener to port
        // 0, reads the port the OS assigned and releases it when disposed, before llama-server
        // binds it.
        if (port == 0) port = FreePort();
        var psi = new ProcessStartInfo(s.Executable!)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            // The engine's own libraries sit beside the executable.
            WorkingDirectory = Path.GetDirectoryName(s.Executable)!
        };
        List<string> args = ["-m", s.ModelPath, "--port", $"{port}", "-c", $"{llama.ContextSize}",
            "-b", $"{llama.BatchSize}", "-ub", $"{llama.UBatchSize}"];
        // With AutoGpuLayers the -ngl option is left out and llama-server decides how many layers
        // to offload; otherwise the fixed count is passed.
        if (!llama.AutoGpuLayers) args.AddRange(["-ngl", $"{llama.GpuLayerCount}"]);
        args.AddRange(["--main-gpu", $"{llama.MainGpu}", "-fa", llama.FlashAttention ? "on" : "off"]);
        // The value "auto" keeps the model's own chat template; --jinja is passed in every case.
        if (llama.ChatFormat != "auto") args.AddRange(["--chat-template", llama.ChatFormat]);
        args.Add("--jinja");
        if (s.Role == ServerRole.Embedding) args.AddRange(["--embedding", "--pooling", llama.EmbeddingPoolingType]);
        // Each value goes into ArgumentList separately, so a model path with spaces needs no
        // quoting.
        args.ForEach(psi.ArgumentList.Add);

        // EnableRaisingEvents must be set for Exited to fire.
        var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
        proc.OutputDataReceived += (_, e) => AddLog(s, e.Data);
        proc.ErrorDataReceived += (_, e) => AddLog(s, e.Data);
        proc.Exited += (_, _) => OnExited(s, proc);
        // The log is cleared before the new process writes, so LogText and RunningOnCpu describe
        // only this run.
        lock (s.Log) s.Log.Clear();
        // Process and BaseUrl are set before Start so the output handlers and health polls already
        // see the new process.
        s.Process = proc;
        s.BaseUrl = $"http://127.0.0.1:{port}";
        proc.Start();
        // Asynchronous reading can only begin after Start; it feeds AddLog one line at a time.
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        return proc;
    }

    /// <summary>Polls /health until it answers 200; an exit while loading ends in "Failed: …".</summary>
    private async Task WaitReadyAsync(Server s, Process proc, CancellationToken ct)
    {
        // Besides returning on 200, the loop ends when the process exits or stops being the role's
        // current process.
        while (proc == s.Process && !proc.HasExited)
        {
            try
            {
                using var resp = await _http.GetAsync(s.BaseUrl + "/health", ct).ConfigureAwait(false);
                if (resp.StatusCode == HttpStatusCode.OK)
                {
                    s.Ready = true;
                    SetStatus(s, "Ready");
                    return;
                }
            }
            // Refused while the server opens its port, or a poll that timed out: ask again.
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested) { }
            // Polls run 250 ms apart; the delay honours ct, so cancelling ends the wait with
            // OperationCanceledException.
            await Task.Delay(250, ct).ConfigureAwait(false);
        }
        // Left alone when the process was stopped on purpose (reload, dispose).
        if (proc == s.Process) SetStatus(s, Failure(s, proc));
    }

    private void OnExited(Server s, Process proc)
    {
        // Exits while loading belong to WaitReadyAsync; stopped processes are no longer current.
        if (proc != s.Process || !s.Ready) return;
        s.Ready = false;
        if (s.Recovered)
        {
            SetStatus(s, Failure(s, proc));
            return;
        }
        s.Recovered = true;
        _logger.LogWarning("{Role} server exited unexpectedly; restarting", s.Role);
        SetStatus(s, "Recovering…");
        // The relaunch runs on the thread pool with no cancellation, and a relaunch that throws
        // becomes the status.
        _ = Task.Run(async () =>
        {
            try { await WaitReadyAsync(s, Launch(s), CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { SetStatus(s, "Failed: " + ex.Message); }
        });
    }

    private static string Failure(Server s, Process proc)
    {
        // Waiting once more drains the redirected output, so the last line is in the log.
        proc.WaitForExit();
        // For a log ending in "error: out of memory" and a newline, the status ends with ": error:
        // out of memory"; an empty log adds nothing after the exit code.
        var last = s.LogText.TrimEnd().Split('\n')[^1].Trim();
        return $"Failed: llama-server exited with code {proc.ExitCode}" + (last.Length > 0 ? ": " + last : "");
    }

    private void AddLog(Server s, string? line)
    {
        // A null line marks the end of a redirected stream and is not logged.
        if (line is null) return;
        lock (s.Log) s.Log.AppendLine(line);
        // Updated is raised outside the lock, on the stream-reading thread.
        Updated?.Invoke();
    }

    private void SetStatus(Server s, string status)
    {
        s.Status = status;
        _logger.LogInformation("{Role} server: {Status}", s.Role, status);
        Updated?.Invoke();
    }

    private static void Stop(Server s)
    {
        var proc = s.Process;
        s.Process = null;
        s.Ready = false;
        if (proc is null) return;
        // HasExited throws InvalidOperationException for a process that was never started, for
        // example when Start failed in Launch after Process was set.
        try
        {
            // The whole process tree is killed and awaited, so the role is fully stopped before
            // StartAsync launches again.
            if (!proc.HasExited) proc.Kill(entireProcessTree: true);
            proc.WaitForExit();
        }
        catch (InvalidOperationException) { }
        proc.Dispose();
    }

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        // Dispose stops both roles before disposing the health client.
        Stop(_chat);
        Stop(_embedding);
        _http.Dispose();
    }

    /// <summary>The state of one role's process.</summary>
    private sealed class Server(ServerRole role)
    {
        public readonly ServerRole Role = role;
        public string Status = "Not started";
        public volatile bool Ready;
        public Process? Process;
        public string? BaseUrl, Executable;
        public string ModelPath = "";
        /// <summary>
        /// Recovered stays true after the automatic restart until the next explicit start, so only
        /// one restart happens per start.
        /// </summary>
        public bool Recovered;
        /// <summary>
        /// Log also serves as its own lock for the output threads and for LogText readers.
        /// </summary>
        public readonly StringBuilder Log = new();
        public string LogText { get { lock (Log) return Log.ToString(); } }
    }
}
