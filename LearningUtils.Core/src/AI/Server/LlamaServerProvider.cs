/*
 * Streams chat replies from a local llama-server process over HTTP, building OpenAI-style message
 * lists and reading the Server-Sent Events reply line by line. Start-up is lazy: EnsureReadyAsync
 * and InitializeAsync both go through StartIfNeededAsync, where a one-slot semaphore and a second
 * readiness check keep two callers from running StartChatAsync at once. Every generate method ends
 * in StreamMessagesAsync, which yields the whole cleaned reply so far after each content delta, so
 * GenerateAsync only needs the last yield. Live stats are instance state shared across requests:
 * they are reset when a request starts, updated per chunk, and announced through StatsUpdated.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using LearningUtils.Core.Configuration;
using LearningUtils.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LearningUtils.Core.AI.Server;

/// <summary>
/// Talks to the app-owned <c>llama-server</c> over its OpenAI-compatible
/// <c>/v1/chat/completions</c> endpoint. Streams tokens as Server-Sent Events.
///
/// Per-request stats (prompt fill progress, tok/s) arrive as extra SSE payload
/// fields when the request sets <c>"return_progress"</c> / <c>"timings_per_token"</c>:
/// a chunk may carry <c>prompt_progress</c>, and the final chunk carries <c>timings</c>.
/// </summary>
public sealed class LlamaServerProvider : IAIProvider
{
    private readonly LlamaServerHost _host;
    private readonly LlamaSettings _settings;
    private readonly HttpClient _http;
    private readonly ILogger<LlamaServerProvider> _logger;
    /// <summary>
    /// One-slot gate that StartIfNeededAsync holds only around the host start call.
    /// </summary>
    private readonly SemaphoreSlim _startGate = new(1, 1);

    public LlamaServerProvider(
        LlamaServerHost host,
        HttpClient http,
        IOptions<AppSettings> settings,
        ILogger<LlamaServerProvider> logger)
    {
        _host = host;
        _http = http;
        // HttpClient rejects Timeout changes once it has sent a request, so this must run before
        // any use. With no timeout, a long stream ends only when the server stops or the call's
        // cancellation token fires.
        _http.Timeout = Timeout.InfiniteTimeSpan;
        // ReloadAsync writes ModelPath into this object, so later start attempts use the reloaded
        // path.
        _settings = settings.Value.Llama;
        _logger = logger;
    }

    public string Name => "llama.cpp server (local)";
    public bool IsAvailable => _host.ChatReady;

    public int MaxChunkCharacters => _settings.MaxChunkCharacters;

    /// <summary>Forwarded from the chat host so the UI can show "CPU - slower, not hung".</summary>
    public bool RunningOnCpu => _host.RunningOnCpu;

    /// <summary>True when a chat model path is configured.</summary>
    public bool HasModel => !string.IsNullOrWhiteSpace(_settings.ModelPath);

    /// <summary>Human-readable status line (startup / warming up / ready / recovering).</summary>
    public string StatusText => _host.ChatStatus;

    /// <summary>Forwarded from the chat host so the UI can subscribe to status text.</summary>
    public event Action? StatusChanged
    {
        // Subscriptions are stored on the host's Updated event, not on this provider.
        add => _host.Updated += value;
        remove => _host.Updated -= value;
    }

    /// <summary>Fires when live prompt-processing or timing data changes.</summary>
    public event Action? StatsUpdated;

    /// <summary>Fraction (0..1) of the prompt processed so far.</summary>
    public double PromptProgress { get; private set; }

    /// <summary>True while the prompt is being evaluated (no output tokens yet).</summary>
    public bool IsProcessingPrompt { get; private set; }

    /// <summary>Metrics from the last completed request, or null.</summary>
    public string? LastStats { get; private set; }

    public async Task InitializeAsync(
        IProgress<DownloadProgress>? binProgress = null, CancellationToken ct = default)
    {
        await StartIfNeededAsync(binProgress, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Same start path as InitializeAsync, but with no download progress reporter.
    /// </summary>
    public Task<bool> EnsureReadyAsync(CancellationToken ct = default) =>
        StartIfNeededAsync(null, ct);

    private async Task<bool> StartIfNeededAsync(
        IProgress<DownloadProgress>? binProgress, CancellationToken ct)
    {
        // Fast path that skips the gate once the server is up.
        if (_host.ChatReady)
            return true;

        // No model configured - nothing to start; the model is never
        // downloaded in the background.
        if (string.IsNullOrWhiteSpace(_settings.ModelPath))
            return false;

        // If cancellation fires while waiting, WaitAsync throws before the try is entered, so
        // Release only runs after the gate was actually taken.
        await _startGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again because another caller may have finished starting the server while
            // this one waited.
            if (_host.ChatReady)
                return true;
            await _host.StartChatAsync(_settings.ModelPath, binProgress, ct).ConfigureAwait(false);
            // Reports the host's readiness rather than assuming the start succeeded, so a start
            // that returns without becoming ready gives false.
            return _host.ChatReady;
        }
        finally
        {
            _startGate.Release();
        }
    }

    public async Task ReloadAsync(
        string modelPath,
        IProgress<DownloadProgress>? binProgress = null,
        CancellationToken ct = default)
    {
        _settings.ModelPath = modelPath;
        await _host.ReloadChatAsync(modelPath, binProgress, ct).ConfigureAwait(false);
    }

    public async Task<string> GenerateAsync(
        string prompt, string instructions, int? maxTokensHint = null, CancellationToken ct = default)
    {
        // Each yield is the full cleaned reply so far, so the last one is the complete answer. If
        // no content ever arrives, the result is the empty string.
        var last = string.Empty;
        await foreach (var partial in GenerateStreamAsync(prompt, instructions, maxTokensHint, ct).ConfigureAwait(false))
            last = partial;
        return last;
    }

    public IAsyncEnumerable<string> GenerateStreamAsync(
        string prompt, string instructions, int? maxTokensHint = null, CancellationToken ct = default)
    {
        // Null prompt or instructions are sent as empty strings. Each anonymous object is
        // serialized as a {role, content} message.
        var messages = new List<object>
        {
            new { role = "system", content = instructions ?? "" },
            new { role = "user", content = prompt ?? "" }
        };
        return StreamMessagesAsync(messages, maxTokensHint, ct);
    }

    public IAsyncEnumerable<string> GenerateChatStreamAsync(
        IReadOnlyList<(string Role, string Content)> history,
        string prompt, string instructions, int? maxTokensHint = null, CancellationToken ct = default)
    {
        var messages = new List<object>
        {
            new { role = "system", content = instructions ?? "" }
        };
        // History keeps its order, and the new prompt is appended after it. Any role other than
        // "assistant" (compared case-insensitively) is sent as "user", so "Assistant" stays
        // assistant but "system" or "tool" becomes user.
        foreach (var (role, content) in history)
            messages.Add(new
            {
                role = role.Equals("assistant", StringComparison.OrdinalIgnoreCase) ? "assistant" : "user",
                content = content ?? ""
            });
        messages.Add(new { role = "user", content = prompt ?? "" });
        return StreamMessagesAsync(messages, maxTokensHint, ct);
    }

    private async IAsyncEnumerable<string> StreamMessagesAsync(
        IReadOnlyList<object> messages,
        int? maxTokensHint,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Because this is an async iterator, the exception surfaces on the first MoveNextAsync,
        // not when a Generate method returns. Callers should await EnsureReadyAsync first.
        if (!_host.ChatReady || _host.ChatBaseUrl == null)
            throw new InvalidOperationException("Local AI server is not ready.");

        // Clears the previous request's metrics and marks prompt processing as under way before
        // any bytes are sent.
        ResetStats();

        // A caller's hint overrides the configured limit. When the hint is null, MaxTokens from
        // settings is used.
        var maxTokens = maxTokensHint ?? _settings.MaxTokens;
        // HandleChunk depends on the two progress flags to receive prompt_progress and timings.
        // The enable_thinking value is handed to the server's chat template.
        var payload = new Dictionary<string, object?>
        {
            ["messages"] = messages,
            ["max_tokens"] = maxTokens,
            ["temperature"] = _settings.Temperature,
            ["top_p"] = _settings.TopP,
            ["repeat_penalty"] = _settings.RepetitionPenalty,
            ["stream"] = true,
            ["return_progress"] = true,
            ["timings_per_token"] = true,
            ["chat_template_kwargs"] = new { enable_thinking = _settings.EnableThinking }
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, _host.ChatBaseUrl + "/v1/chat/completions")
        {
            Content = JsonContent.Create(payload)
        };
        // ResponseHeadersRead returns once the headers arrive, so the body can be read while
        // tokens are still being generated instead of after the whole reply is buffered.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        // A non-success status throws here, before any stream reading or yields.
        resp.EnsureSuccessStatusCode();

        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = new StreamReader(stream);
        var sb = new StringBuilder();
        try
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // A null line means the server closed the stream, which ends the loop even without
                // a [DONE] marker.
                var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                if (line is null) break;
                if (line.Length == 0) continue;
                // Lines that are not "data:" payloads, such as event names or SSE comments, carry
                // nothing to parse.
                if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
                // For example, "data: {...}" becomes "{...}", and "data: [DONE]" becomes "[DONE]".
                var json = line["data:".Length..].Trim();
                if (json == "[DONE]") break;

                var delta = HandleChunk(json);
                if (string.IsNullOrEmpty(delta)) continue;
                sb.Append(delta);
                // The builder keeps the raw text, and the whole buffer is cleaned again for every
                // delta, so each yield is a complete cleaned reply rather than a fragment.
                yield return ChatResponseSanitizer.Clean(sb.ToString());
            }
        }
        finally
        {
            // Runs on normal end, on error, on cancellation, and when the consumer stops
            // enumerating early. This ensures the UI never stays in the prompt-processing state.
            IsProcessingPrompt = false;
            StatsUpdated?.Invoke();
        }
    }

    private void ResetStats()
    {
        // IsProcessingPrompt stays true until a progress chunk shows processed reaching total or
        // the first content arrives.
        PromptProgress = 0.0;
        IsProcessingPrompt = true;
        LastStats = null;
        StatsUpdated?.Invoke();
    }

    /// <summary>Handles one SSE data payload: updates live stats, returns any content delta.</summary>
    private string? HandleChunk(string json)
    {
        // A payload that is not valid JSON returns null and is skipped by the caller, and
        // StatsUpdated is not raised for it.
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Prompt-processing progress: {"prompt_progress":{"total":N,"processed":N,...}}
            if (root.TryGetProperty("prompt_progress", out var pp))
            {
                // For example, total 2000 and processed 500 give progress 0.25 with processing
                // still true. A missing or zero total leaves both values unchanged.
                var total = Num(pp, "total");
                var processed = Num(pp, "processed");
                if (total > 0)
                {
                    PromptProgress = Math.Clamp(processed / total, 0.0, 1.0);
                    IsProcessingPrompt = processed < total;
                }
            }

            // Final metrics: {"timings":{"predicted_per_second":...,...}}
            if (root.TryGetProperty("timings", out var timings))
            {
                var predicted = Num(timings, "predicted_n");
                // A summary is built only when predicted_n is positive. Other missing fields read
                // as 0; for example, prompt_ms 1500 shows as "1.5s to first token".
                if (predicted > 0)
                {
                    var promptN = Num(timings, "prompt_n");
                    var promptPerSec = Num(timings, "prompt_per_second");
                    var predictPerSec = Num(timings, "predicted_per_second");
                    var promptMs = Num(timings, "prompt_ms");
                    LastStats = $"⚡ {promptN:N0} tok prompt @ {promptPerSec:N0} tok/s · " +
                                $"{predicted:N0} tok out @ {predictPerSec:N0} tok/s · " +
                                $"{promptMs / 1000.0:N1}s to first token";
                }
            }

            string? delta = null;
            // Only the first choice is read. The streaming delta.content shape is preferred, with
            // message.content as the fallback.
            if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
            {
                var first = choices[0];
                if (first.TryGetProperty("delta", out var d) && d.TryGetProperty("content", out var c)
                    && c.ValueKind == JsonValueKind.String)
                {
                    delta = c.GetString();
                }
                else if (first.TryGetProperty("message", out var m)
                         && m.TryGetProperty("content", out var mc)
                         && mc.ValueKind == JsonValueKind.String)
                {
                    delta = mc.GetString();
                }
            }

            // The first content marks prompt processing done even if no progress chunk reached its
            // total.
            if (!string.IsNullOrEmpty(delta))
                IsProcessingPrompt = false;

            // Raised for every parsed chunk, whether or not any value changed.
            StatsUpdated?.Invoke();
            return delta;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Missing or non-numeric fields read as 0.0, which the callers' greater-than-zero checks treat
    /// as absent.
    /// </summary>
    private static double Num(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0.0;
}
