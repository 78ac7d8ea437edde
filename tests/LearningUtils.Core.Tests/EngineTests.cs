/*
 * Drives the llama-server engine through its host, the chat and embedding providers and the model
 * download service, and unit-checks the reply sanitizer. Engine tests build providers with
 * TestServices.BuildWithEngineAsync, sometimes without embeddings, and call EnsureReadyAsync
 * before use. They then watch the host's Updated event, or poll with Until, for state that changes
 * in the background. The crash test finds its engine by reading /proc command lines, so it needs a
 * Linux process file system. The hub test starts a separate model-hub process on a free loopback
 * port, retries until it answers, and kills it in finally.
 */
using System.Diagnostics;
using LearningUtils.Core.AI;
using LearningUtils.Core.AI.Server;
using LearningUtils.Core.Configuration;
using LearningUtils.Core.Embeddings;
using LearningUtils.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace LearningUtils.Core.Tests;

public class EngineTests
{
    [Fact]
    public async Task Chat_engine_starts_for_the_configured_model()
    {
        await using var sp = await TestServices.BuildWithEngineAsync(embeddings: false);
        var host = sp.GetRequiredService<LlamaServerHost>();
        var statuses = new List<string>();
        // The handler locks the list and skips repeats, so statuses holds each distinct chat
        // status once, in order.
        host.Updated += () => { lock (statuses) if (statuses.LastOrDefault() != host.ChatStatus) statuses.Add(host.ChatStatus); };

        Assert.True(await sp.GetRequiredService<LlamaServerProvider>().EnsureReadyAsync());
        // Exactly two transitions are expected: loading, then ready.
        Assert.Equal(["Loading model…", "Ready"], statuses);
        Assert.True(host.ChatReady);
        Assert.StartsWith("http://127.0.0.1:", host.ChatBaseUrl);
        // The log reports no layers offloaded, and the host reports a CPU run.
        Assert.Contains("offloaded 0/", host.LogText);
        Assert.True(host.RunningOnCpu);
        // With embeddings turned off, the embedding side is not ready.
        Assert.False(host.EmbeddingReady);
    }

    [Fact]
    public async Task Generation_streams_the_whole_reply_so_far_without_reasoning_and_records_stats()
    {
        await using var sp = await TestServices.BuildWithEngineAsync(embeddings: false);
        var llm = sp.GetRequiredService<LlamaServerProvider>();
        await llm.EnsureReadyAsync();
        // The prompt carries a reasoning block, which must not appear in the streamed text while
        // the answer text does.
        var prompt = "<think>Which river is it?</think>The Danube flows through Vienna. It reaches the Black Sea.";

        var parts = new List<string>();
        await foreach (var part in llm.GenerateChatStreamAsync([("user", "Hello."), ("assistant", "Hi.")], prompt, "Answer briefly."))
            parts.Add(part);
        Assert.True(parts.Count > 1);
        // Each part is the whole reply so far, so every later part starts with the one before it.
        Assert.All(parts.Zip(parts.Skip(1)), p => Assert.StartsWith(p.First, p.Second));
        Assert.DoesNotContain("think", parts[^1]);
        Assert.Contains("Danube", parts[^1]);
        // Once streaming ends, prompt progress is complete, processing is idle and LastStats has
        // been filled.
        Assert.Equal(1.0, llm.PromptProgress);
        Assert.False(llm.IsProcessingPrompt);
        Assert.StartsWith("⚡", llm.LastStats);
        // GenerateAsync, without the history, returns the same text as the last streamed part.
        Assert.Equal(parts[^1], await llm.GenerateAsync(prompt, "Answer briefly."));
    }

    [Fact]
    public async Task Embeddings_are_unit_vectors_blank_texts_zero_and_prefixes_applied_when_set()
    {
        await using var sp = await TestServices.BuildWithEngineAsync();
        var embedder = sp.GetRequiredService<LlamaServerEmbeddingProvider>();
        Assert.True(await embedder.EnsureReadyAsync());

        var vector = await embedder.EmbedAsync("rivers of Europe");
        Assert.True(embedder.Dimension > 0);
        Assert.Equal(embedder.Dimension, vector.Length);
        // Vectors are normalised: their Euclidean length is 1 to three decimal places.
        Assert.Equal(1.0, Math.Sqrt(vector.Sum(x => (double)x * x)), 3);
        var batch = await embedder.EmbedBatchAsync(["rivers of Europe", " ", "mountains of Asia"]);
        // A batch and a single call on the same text give exactly the same vector.
        Assert.Equal(vector, batch[0]);
        // Whitespace-only text gets an all-zero vector of the full dimension.
        Assert.Equal(new float[embedder.Dimension], batch[1]);
        Assert.NotEqual(batch[0], batch[2]);

        var plain = await embedder.EmbedAsync("query: rivers", EmbeddingKind.Query);
        // The settings object is changed at run time, and the change takes effect on the next call
        // without rebuilding the provider.
        Settings(sp).Llama.UseE5Prefixes = true;
        // The stand-in drops one leading "query:", so the text's own "query" counts once a prefix precedes it.
        Assert.NotEqual(plain, await embedder.EmbedAsync("query: rivers", EmbeddingKind.Query));
    }

    [Fact]
    public async Task Reload_switches_the_model_and_a_missing_or_unset_model_is_never_ready()
    {
        // An empty embedding model path counts as unset, so the embedder never becomes ready and
        // no embedding URL is published.
        await using var sp = await TestServices.BuildWithEngineAsync(configure: s => s.Llama.EmbeddingModelPath = "");
        var host = sp.GetRequiredService<LlamaServerHost>();
        var embedder = sp.GetRequiredService<LlamaServerEmbeddingProvider>();
        Assert.False(await embedder.EnsureReadyAsync());
        Assert.Null(host.EmbeddingBaseUrl);

        var llm = sp.GetRequiredService<LlamaServerProvider>();
        await llm.EnsureReadyAsync();
        var other = TestServices.WriteModel(Settings(sp).DataFolder, "other.gguf");
        // ReloadAsync switches the chat engine to another model file, and the host log then names
        // that file.
        await llm.ReloadAsync(other);
        Assert.True(llm.IsAvailable);
        Assert.Contains("other.gguf", host.LogText);

        // A path that does not exist leaves the provider unavailable with a Failed: status.
        await llm.ReloadAsync(other + ".missing");
        Assert.False(llm.IsAvailable);
        Assert.StartsWith("Failed: ", host.ChatStatus);
    }

    [Fact]
    public async Task A_crashed_server_is_restarted_once_then_reported_failed()
    {
        await using var sp = await TestServices.BuildWithEngineAsync(embeddings: false);
        var host = sp.GetRequiredService<LlamaServerHost>();
        await sp.GetRequiredService<LlamaServerProvider>().EnsureReadyAsync();
        var statuses = new List<string>();
        host.Updated += () => { lock (statuses) statuses.Add(host.ChatStatus); };

        // The first kill triggers a recovery: the status passes through Recovering… and chat
        // becomes ready again.
        ServerProcess(Settings(sp).Llama.ModelPath).Kill();
        await Until(() => statuses.Contains("Recovering…") && host.ChatReady);

        // The second kill finds the restarted process by the same model path; this time the host
        // reports failure instead of restarting.
        ServerProcess(Settings(sp).Llama.ModelPath).Kill();
        await Until(() => host.ChatStatus.StartsWith("Failed: "));
        Assert.False(host.ChatReady);
    }

    [Fact]
    public async Task Hub_files_are_listed_and_one_is_downloaded_with_progress_into_the_models_folder()
    {
        var root = Directory.CreateTempSubdirectory("learningutils-hub").FullName;
        var repo = Directory.CreateDirectory(Path.Combine(root, "owner", "model-GGUF")).FullName;
        // The file holds 300,000 copies of one ASCII letter, so its size on disk is exactly
        // 300,000 bytes.
        File.WriteAllText(Path.Combine(repo, "model-Q4_K_M.gguf"), new string('w', 300_000));
        // README.md is there to show that only .gguf files are listed.
        File.WriteAllText(Path.Combine(repo, "README.md"), "readme");
        var url = $"http://127.0.0.1:{FreePort()}";
        using var hub = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "model-hub-stub", "model-hub.dll"), "--root", root, "--urls", url }
        })!;
        try
        {
            await using var sp = await TestServices.BuildAsync(s => s.Llama.ModelHubUrl = url);
            var downloads = sp.GetRequiredService<ModelDownloadService>();
            IReadOnlyList<string>? files = null;
            // The hub process needs time to start, so connection errors are retried every 200 ms;
            // from the hundred-and-first failure on, the exception propagates.
            for (var i = 0; files is null; i++)
                try { files = await downloads.ListGgufFilesAsync("owner/model-GGUF"); }
                catch (HttpRequestException) when (i < 100) { await Task.Delay(200); }
            Assert.Equal(["model-Q4_K_M.gguf"], files);

            var reports = new List<DownloadProgress>();
            var folder = Path.Combine(Settings(sp).DataFolder, "models");
            var path = await downloads.DownloadAsync("owner/model-GGUF", files[0], folder,
                new Progress<DownloadProgress>(p => { lock (reports) reports.Add(p); }));
            Assert.Equal(Path.Combine(folder, "model-Q4_K_M.gguf"), path);
            Assert.Equal(300_000, new FileInfo(path).Length);
            // Only the finished model file is left in the folder.
            Assert.Single(Directory.GetFiles(folder));
            // Progress<T> can post reports after DownloadAsync returns, so the final report of 1.0
            // is waited for.
            await Until(() => reports.Any(p => p.Fraction == 1.0));
        }
        finally { hub.Kill(); }
    }

    [Fact]
    public async Task Disposing_the_services_ends_the_engine_processes()
    {
        var sp = await TestServices.BuildWithEngineAsync();
        var host = sp.GetRequiredService<LlamaServerHost>();
        await sp.GetRequiredService<LlamaServerProvider>().EnsureReadyAsync();
        await sp.GetRequiredService<LlamaServerEmbeddingProvider>().EnsureReadyAsync();
        // Both URLs are captured while both servers are running.
        var urls = new[] { host.ChatBaseUrl!, host.EmbeddingBaseUrl! };

        await sp.DisposeAsync();
        using var http = new HttpClient();
        foreach (var url in urls)
            await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync(url + "/health"));
    }

    /// <summary>
    /// Removal repeats until no block is left: in the fourth case, stripping the inner block joins
    /// &lt;thi and nk&gt; into a new tag, and that block is removed in turn.
    /// </summary>
    [Theory]
    [InlineData("<think>plan</think>\n\nAnswer.", "Answer.")]
    [InlineData("Answer.<think>still thinking", "Answer.")]
    [InlineData("<THINK>a</THINK>One <think>b</think>two", "One two")]
    [InlineData("<thi<think>x</think>nk>hidden</think>Shown", "Shown")]
    [InlineData("No reasoning here", "No reasoning here")]
    public void Sanitizer_strips_closed_unterminated_and_repeated_think_blocks(string raw, string expected)
    {
        Assert.Equal(expected, ChatResponseSanitizer.Clean(raw));
        // Cleaning already cleaned text leaves it unchanged.
        Assert.Equal(expected, ChatResponseSanitizer.Clean(expected));
    }

    /// <summary>
    /// Null, reasoning followed only by whitespace, and an unclosed reasoning block all count as
    /// having no visible text.
    /// </summary>
    [Theory]
    [InlineData(null, false)]
    [InlineData("<think>only reasoning</think>  ", false)]
    [InlineData("<think>open", false)]
    [InlineData("<think>x</think> Hi", true)]
    public void Sanitizer_sees_visible_text_only_outside_reasoning(string? text, bool visible) =>
        Assert.Equal(visible, ChatResponseSanitizer.HasVisibleText(text));

    private static AppSettings Settings(IServiceProvider sp) => sp.GetRequiredService<IOptions<AppSettings>>().Value;

    /// <summary>The engine process started for <paramref name="model"/>; other tests run engines of their own.</summary>
    private static Process ServerProcess(string model) =>
        Process.GetProcessesByName("llama-server").Single(p =>
        {
            // This reads the process command line from the Linux /proc file system. A process that
            // exits mid-scan throws IOException and is skipped, and Single fails unless exactly
            // one engine matches.
            try { return File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(model); }
            catch (IOException) { return false; }
        });

    private static int FreePort()
    {
        // Port 0 lets the operating system pick a free loopback port, and the listener is released
        // on return so the hub can bind that port.
        using var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        return ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls every 100 ms for up to 200 rounds, about 20 seconds, then checks once more so that
        // a timeout fails the test.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }
}
