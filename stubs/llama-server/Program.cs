// STAND-IN for llama.cpp's `llama-server`, the local AI engine LearningUtils starts through LlamaServerHost
// (one process per role on 127.0.0.1). It takes the same command line (-m must name an existing file;
// --port, --host; every other flag and its value is accepted and ignored), prints llama-server-like log lines
// (the app parses "offloaded N/M layers") and serves the HTTP surface the core uses:
//   GET  /health               503 while "loading" (~0.3 s), then 200 {"status":"ok"}
//   POST /v1/embeddings        hashed bag-of-words vectors of the input's lower-cased words
//   POST /v1/chat/completions  stream:true only (the one way LlamaServerProvider asks): SSE with a
//                              prompt_progress chunk, content deltas, a final timings chunk, data: [DONE]
// No model is run: the reply is computed from the request by Replies.Build.
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using LlamaServerStandIn;

string? model = null;
var host = "127.0.0.1";
var port = 8080;
var embedding = false;
string[] valueFlags = ["-c", "--ctx-size", "-b", "--batch-size", "-ub", "--ubatch-size", "-ngl", "--n-gpu-layers", "--gpu-layers",
    "--main-gpu", "-mg", "-fa", "--flash-attn", "--chat-template", "--pooling", "-t", "--threads", "-a", "--alias"];
for (var i = 0; i < args.Length; i++)
{
    var value = i + 1 < args.Length ? args[i + 1] : null;
    switch (args[i])
    {
        case "-m" or "--model": model = value; i++; break;
        case "--port": port = int.TryParse(value, out var p) && p is > 0 and < 65536 ? p : -1; i++; break;
        case "--host": host = value ?? host; i++; break;
        case "--embedding" or "--embeddings": embedding = true; break;
        case "--jinja" or "--metrics" or "--verbose" or "-v" or "--no-mmap" or "--mlock" or "--cont-batching": break;
        case var flag when valueFlags.Contains(flag): i++; break;
        // Any other dash-prefixed flag is taken to have a value when the next argument does not
        // start with '-' and the flag does not start with --no-. llama-server instead stops with
        // an invalid-argument error on a flag it does not know.
        case var flag when flag.StartsWith('-') && value is not null && !value.StartsWith('-') && !flag.StartsWith("--no-"): i++; break;
    }
}

if (string.IsNullOrEmpty(model) || !File.Exists(model))
{
    Console.WriteLine($"llama_model_load: error loading model: failed to open '{model}': no such file");
    Console.WriteLine("main: error: failed to load model, exiting");
    return 1;
}
if (port < 0)
{
    Console.WriteLine("main: error: invalid --port value");
    return 1;
}

var modelName = Path.GetFileName(model);
var layers = embedding ? 12 : 32;
Console.WriteLine("build: 0 (LearningUtils stand-in) for " + System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier);
Console.WriteLine($"system info: n_threads = {Environment.ProcessorCount} | CPU : stand-in = 1 |");
Console.WriteLine($"main: HTTP server is listening, hostname: {host}, port: {port}, http threads: {Environment.ProcessorCount}");
Console.WriteLine("main: loading model");
Console.WriteLine($"llama_model_loader: loaded meta data from {model} ({new FileInfo(model).Length} bytes)");
// This always reports zero of layers+1 layers offloaded, whatever -ngl says; llama-server offloads
// as many layers as -ngl asks for and its GPU backend allows.
Console.WriteLine($"load_tensors: offloaded 0/{layers + 1} layers to GPU");
Console.WriteLine("load_tensors:   CPU_Mapped model buffer size = 1.00 MiB");
if (embedding) Console.WriteLine("main: embeddings enabled");

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(o =>
{
    if (IPAddress.TryParse(host, out var ip)) o.Listen(ip, port);
    else o.ListenLocalhost(port);
});
var app = builder.Build();
var loaded = new TaskCompletionSource();
var taskId = 0;

app.MapGet("/health", () => loaded.Task.IsCompleted
    ? Results.Text("{\"status\":\"ok\"}", "application/json")
    : Results.Text("{\"error\":{\"code\":503,\"message\":\"Loading model\",\"type\":\"unavailable_error\"}}", "application/json", statusCode: 503));

// This route is served whether or not --embedding was given, since that flag only changes the log
// lines and the layer count. llama-server answers embedding requests with an error unless it was
// started with embeddings enabled.
app.MapPost("/v1/embeddings", async (HttpRequest request) =>
{
    using var doc = await JsonDocument.ParseAsync(request.Body);
    if (!doc.RootElement.TryGetProperty("input", out var input))
        return Results.Text("{\"error\":{\"code\":400,\"message\":\"\\\"input\\\" is required\"}}", "application/json", statusCode: 400);
    var texts = input.ValueKind == JsonValueKind.Array
        ? input.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.ToString()).ToList()
        : [input.GetString() ?? ""];
    var tokens = texts.Sum(t => Text.Words(t).Count);
    var data = texts.Select((t, i) => new { @object = "embedding", index = i, embedding = Embed(t) }).ToList();
    return Results.Text(Text.Json(new { @object = "list", model = modelName, data, usage = new { prompt_tokens = tokens, total_tokens = tokens } }), "application/json");
});

app.MapPost("/v1/chat/completions", async (HttpContext ctx) =>
{
    var clock = Stopwatch.StartNew();
    using var doc = await JsonDocument.ParseAsync(ctx.Request.Body, cancellationToken: ctx.RequestAborted);
    var root = doc.RootElement;
    // Only streaming requests are answered here; llama-server also answers a request whose stream
    // is false or absent, with one complete JSON response.
    if (!root.TryGetProperty("stream", out var stream) || stream.ValueKind != JsonValueKind.True)
    {
        ctx.Response.StatusCode = 400;
        await ctx.Response.WriteAsJsonAsync(new { error = new { code = 400, message = "this stand-in answers only \"stream\": true" } });
        return;
    }

    var messages = root.TryGetProperty("messages", out var m) && m.ValueKind == JsonValueKind.Array
        ? m.EnumerateArray().Select(e => (Role: e.TryGetProperty("role", out var r) ? r.GetString() ?? "" : "", Content: Content(e))).ToList()
        : [];
    var system = string.Join('\n', messages.Where(x => x.Role == "system").Select(x => x.Content));
    var lastUser = messages.FindLastIndex(x => x.Role == "user");
    var user = lastUser >= 0 ? messages[lastUser].Content : "";
    var history = messages.Where((x, i) => x.Role != "system" && i != lastUser).ToList();
    var reply = Replies.Build(system, user, history);
    var promptMs = Math.Max(0.01, clock.Elapsed.TotalMilliseconds);

    // Tokens here are whitespace-delimited words, so max_tokens caps words and each content delta
    // carries at most two of them. The prompt count is words plus 4 per message, and usage and
    // timings report these counts, where llama-server counts model tokens.
    var maxTokens = root.TryGetProperty("max_tokens", out var mt) && mt.TryGetInt32(out var n) && n > 0 ? n : int.MaxValue;
    var words = Regex.Matches(reply, @"\s*\S+").Select(x => x.Value).ToList();
    var finish = words.Count > maxTokens ? "length" : "stop";
    var pieces = words.Take(maxTokens).Chunk(2).Select(c => string.Concat(c)).ToList();

    var task = Interlocked.Increment(ref taskId);
    var id = $"chatcmpl-{task}";
    var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    var promptN = messages.Sum(x => Text.Words(x.Content).Count) + 4 * messages.Count;
    ctx.Response.ContentType = "text/event-stream";
    ctx.Response.Headers.CacheControl = "no-cache";
    async Task Send(string payload)
    {
        await ctx.Response.WriteAsync("data: " + payload + "\n\n", ctx.RequestAborted);
        await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
    }
    object Chunk(object delta, string? finishReason) =>
        new { choices = new[] { new { index = 0, delta, finish_reason = finishReason } }, created, id, model = modelName, @object = "chat.completion.chunk" };

    var first = JsonSerializer.SerializeToNode(Chunk(new { role = "assistant", content = "" }, null), Text.JsonOptions)!;
    first["prompt_progress"] = JsonSerializer.SerializeToNode(new { total = promptN, cache = 0, processed = promptN, time_ms = promptMs });
    await Send(first.ToJsonString(Text.JsonOptions));
    var generate = Stopwatch.StartNew();
    foreach (var piece in pieces) await Send(Text.Json(Chunk(new { content = piece }, null)));
    var predictedMs = Math.Max(0.01, generate.Elapsed.TotalMilliseconds);
    var predictedN = Math.Min(words.Count, maxTokens);

    var last = JsonSerializer.SerializeToNode(Chunk(new { }, finish), Text.JsonOptions)!;
    last["usage"] = JsonSerializer.SerializeToNode(new { completion_tokens = predictedN, prompt_tokens = promptN, total_tokens = promptN + predictedN });
    last["timings"] = JsonSerializer.SerializeToNode(new
    {
        prompt_n = promptN, prompt_ms = promptMs, prompt_per_token_ms = promptMs / Math.Max(1, promptN), prompt_per_second = promptN * 1000 / promptMs,
        predicted_n = predictedN, predicted_ms = predictedMs, predicted_per_token_ms = predictedMs / Math.Max(1, predictedN), predicted_per_second = predictedN * 1000 / predictedMs,
    });
    await Send(last.ToJsonString(Text.JsonOptions));
    await Send("[DONE]");
    Console.WriteLine($"slot      release: id  0 | task {task} | prompt {promptN} tokens, predicted {predictedN} tokens, stop reason: {finish}");
});

try
{
    await app.StartAsync();
}
catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException)
{
    Console.WriteLine($"main: error: couldn't bind HTTP server socket, hostname: {host}, port: {port} ({ex.Message})");
    return 1;
}
await Task.Delay(300);
loaded.SetResult();
Console.WriteLine("main: model loaded");
Console.WriteLine($"main: server is listening on http://{host}:{port} - starting the main loop");
Console.WriteLine("srv  update_slots: all slots are idle");
await app.WaitForShutdownAsync();
return 0;

// A message's text: a plain string, or the text parts of an array of content parts.
static string Content(JsonElement message) =>
    !message.TryGetProperty("content", out var c) ? ""
    : c.ValueKind == JsonValueKind.String ? c.GetString() ?? ""
    : c.ValueKind == JsonValueKind.Array ? string.Concat(c.EnumerateArray().Select(p => p.TryGetProperty("text", out var t) ? t.GetString() : ""))
    : "";

// Hashed bag of words: each lower-cased content word (query:/passage: prefix left out) adds 1 to one of 256
// slots; the vector is L2-normalised. An input without words gives the zero vector.
static float[] Embed(string text)
{
    const int dimensions = 256;
    var vector = new float[dimensions];
    foreach (var word in Text.TermList(Regex.Replace(text, @"^\s*(query|passage):\s*", "")))
    {
        var hash = 2166136261u;
        foreach (var b in Encoding.UTF8.GetBytes(word)) hash = (hash ^ b) * 16777619u;
        vector[hash % dimensions] += 1f;
    }
    var norm = MathF.Sqrt(vector.Sum(v => v * v));
    return norm > 0 ? vector.Select(v => v / norm).ToArray() : vector;
}
