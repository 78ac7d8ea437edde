/*
 * Turns text into L2-normalized float vectors by posting to an embedding server that
 * LlamaServerHost starts and exposes through EmbeddingReady and EmbeddingBaseUrl. InitializeAsync
 * and EnsureReadyAsync both go through StartIfNeededAsync, which lets only one start attempt run
 * at a time behind a semaphore; ReloadAsync swaps the model and clears Dimension. EmbedAsync sends
 * one input and EmbedBatchAsync sends a list in a single request; both learn Dimension from
 * responses and use it to size the zero vectors they return for blank text or failed requests.
 * Request errors in the embed methods are logged rather than thrown, so callers get empty or zero
 * vectors instead.
 */
using System.Net.Http.Json;
using System.Text.Json;
using LearningUtils.Core.AI.Server;
using LearningUtils.Core.Configuration;
using LearningUtils.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LearningUtils.Core.Embeddings;

/// <summary>
/// Embedding provider backed by a managed llama.cpp server (llama-server
/// --embedding, OpenAI-compatible /v1/embeddings). Owns only the *embedding*
/// instance's lifecycle;
/// the shared LlamaServerHost may host a chat instance too (in which case this
/// shares the same process, on its own port).
///
/// Embeddings are L2-normalized so a plain dot product equals cosine similarity
/// for ranking, and EmbeddingMath.Cosine works directly.
/// </summary>
public sealed class LlamaServerEmbeddingProvider : IEmbeddingProvider
{
    private readonly LlamaServerHost _host;
    private readonly LlamaSettings _settings;
    private readonly HttpClient _http;
    private readonly ILogger<LlamaServerEmbeddingProvider> _logger;
    private readonly SemaphoreSlim _startGate = new(1, 1); // serializes lazy start

    public LlamaServerEmbeddingProvider(LlamaServerHost host, HttpClient http,
        IOptions<AppSettings> settings, ILogger<LlamaServerEmbeddingProvider> logger)
    {
        _host = host;
        _http = http;
        _http.Timeout = TimeSpan.FromMinutes(2); // a batch of chunks can take a while
        _settings = settings.Value.Llama;
        _logger = logger;
    }

    /// <summary>
    /// Reflects host state only; reading it never starts the server.
    /// </summary>
    public bool IsAvailable => _host.EmbeddingReady;

    // Dimension is discovered from the first embedding response (cached).
    public int Dimension { get; private set; }

    /// <summary>
    /// Same start path as EnsureReadyAsync, but forwards the progress sink to the host and discards
    /// the ready flag.
    /// </summary>
    public async Task InitializeAsync(IProgress<DownloadProgress>? binProgress = null,
        CancellationToken ct = default)
    {
        await StartIfNeededAsync(binProgress, ct).ConfigureAwait(false);
    }

    // Idempotent; safe to call before every embed. No-op once the server is up.
    public Task<bool> EnsureReadyAsync(CancellationToken ct = default)
        => StartIfNeededAsync(null, ct);

    private async Task<bool> StartIfNeededAsync(IProgress<DownloadProgress>? binProgress, CancellationToken ct)
    {
        // Fast path skips the semaphore once the server is up; a blank model path returns false
        // without any start attempt.
        if (_host.EmbeddingReady) return true;
        if (string.IsNullOrWhiteSpace(_settings.EmbeddingModelPath)) return false;

        // Waiting sits outside the try so that a cancellation while waiting throws before the
        // finally, and Release is never called for a slot that was not taken.
        await _startGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Another caller may have finished starting the server while this one waited on the
            // gate.
            if (_host.EmbeddingReady) return true; // re-check after gate
            await _host.StartEmbeddingAsync(_settings.EmbeddingModelPath, binProgress, ct)
                       .ConfigureAwait(false);
            // Reports the host's flag after the attempt, so a start that returns without the
            // server becoming ready yields false.
            return _host.EmbeddingReady;
        }
        finally { _startGate.Release(); }
    }

    // Restart the embedding model after it's been changed/downloaded.
    public async Task ReloadAsync(string modelPath, IProgress<DownloadProgress>? binProgress = null,
        CancellationToken ct = default)
    {
        // Mutates the settings object held from options, so later StartIfNeededAsync calls use the
        // new path.
        _settings.EmbeddingModelPath = modelPath;
        Dimension = 0; // re-discover on first embed
        await _host.ReloadEmbeddingAsync(modelPath, binProgress, ct).ConfigureAwait(false);
    }

    public async Task<float[]> EmbedAsync(string text,
        EmbeddingKind kind = EmbeddingKind.Passage,
        CancellationToken ct = default)
    {
        // Does not start the server; callers that need a result should call EnsureReadyAsync
        // first.
        if (!_host.EmbeddingReady || _host.EmbeddingBaseUrl == null)
            return Array.Empty<float>();

        // Zero-text: return fixed-size zero vector (NOT normalized — dot with anything = 0).
        if (string.IsNullOrWhiteSpace(text))
        {
            // Dimension stays 0 until a successful response, so blank text before then yields an
            // empty array rather than a zero vector.
            return Dimension > 0 ? new float[Dimension] : Array.Empty<float>();
        }

        var prefixed = ApplyPrefix(text, kind);

        try
        {
            using var resp = await _http.PostAsJsonAsync(
                _host.EmbeddingBaseUrl + "/v1/embeddings",
                new { input = prefixed, model = "embedding" }, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();

            await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);

            // A response without entries gives a zero vector instead of an exception.
            if (!doc.RootElement.TryGetProperty("data", out var data) || data.GetArrayLength() == 0)
                return Dimension > 0 ? new float[Dimension] : Array.Empty<float>();

            var emb = data[0].GetProperty("embedding");
            var vec = new float[emb.GetArrayLength()];
            var i = 0;
            // GetSingle throws on a non-numeric element; the catch below turns that into a zero
            // vector.
            foreach (var v in emb.EnumerateArray()) vec[i++] = v.GetSingle();

            if (vec.Length > 0) Dimension = vec.Length; // remember for zero-text results
            return Normalize(vec);
        }
        catch (Exception ex)
        {
            // OperationCanceledException is also caught here, so a cancelled request returns a
            // zero vector rather than throwing.
            _logger.LogWarning(ex, "Embedding request failed");
            return Dimension > 0 ? new float[Dimension] : Array.Empty<float>();
        }
    }

    public async Task<IReadOnlyList<float[]>> EmbedBatchAsync(IReadOnlyList<string> texts,
        EmbeddingKind kind = EmbeddingKind.Passage,
        CancellationToken ct = default)
    {
        // Slots left null (server not ready, failed request, entries missing from the response)
        // become empty arrays at the end.
        var results = new float[texts.Count][];

        var ready = _host.EmbeddingReady && _host.EmbeddingBaseUrl != null;
        var inputs = new List<string>();
        // Maps each request position to its original slot: texts ["a", "", "b"] give inputs ["a",
        // "b"] and posIdx [0, 2].
        var posIdx = new List<int>();
        for (var i = 0; i < texts.Count; i++)
        {
            // ZeroVector uses the Dimension known before this request, so blanks in the very first
            // batch get empty arrays.
            if (string.IsNullOrWhiteSpace(texts[i])) results[i] = ZeroVector();
            else if (ready)
            {
                posIdx.Add(i);
                inputs.Add(ApplyPrefix(texts[i], kind));
            }
        }

        if (ready && inputs.Count > 0)
        {
            try
            {
                using var resp = await _http.PostAsJsonAsync(
                    _host.EmbeddingBaseUrl + "/v1/embeddings",
                    new { input = inputs, model = "embedding" }, ct).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();

                await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);

                if (doc.RootElement.TryGetProperty("data", out var data))
                {
                    var pos = 0;
                    foreach (var el in data.EnumerateArray())
                    {
                        // Entries are placed by the server's "index" field when present, falling
                        // back to arrival order; with posIdx [0, 2], index 1 fills results[2].
                        var idx = el.TryGetProperty("index", out var iEl) && iEl.TryGetInt32(out var n) ? n : pos;
                        pos++;
                        // Indices outside the request are dropped, leaving that slot as it was.
                        if (idx < 0 || idx >= posIdx.Count) continue;

                        var emb = el.GetProperty("embedding");
                        var vec = new float[emb.GetArrayLength()];
                        var i = 0;
                        foreach (var v in emb.EnumerateArray()) vec[i++] = v.GetSingle();
                        if (vec.Length > 0) Dimension = vec.Length;
                        results[posIdx[idx]] = Normalize(vec);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Batch embedding request failed");
            }
        }

        // Every null slot is returned as an empty array, so the list always has one entry per
        // input text.
        return results.Select(r => r ?? Array.Empty<float>()).ToArray();
    }

    private string ApplyPrefix(string text, EmbeddingKind kind)
    {
        // With prefixes on, any kind other than Query gets "passage: ".
        if (!_settings.UseE5Prefixes) return text;
        return kind == EmbeddingKind.Query ? "query: " + text : "passage: " + text;
    }

    private float[] ZeroVector()
        => Dimension > 0 ? new float[Dimension] : Array.Empty<float>();

    private static float[] Normalize(float[] v)
    {
        double sum = 0;
        for (var i = 0; i < v.Length; i++) sum += (double)v[i] * v[i];
        // An all-zero vector is returned unchanged, as the same array.
        if (sum <= 0) return v;
        // Example: [3, 4] gives sum 25 and inv 0.2, so the result is [0.6, 0.8].
        var inv = (float)(1.0 / Math.Sqrt(sum));
        var o = new float[v.Length];
        for (var i = 0; i < v.Length; i++) o[i] = v[i] * inv;
        return o;
    }
}
