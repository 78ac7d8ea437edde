/*
 * Tests chat turns end to end through ChatService: streaming, citations, saving, follow-up
 * rewriting, multi-part retrieval, the empty notebook and failures. It also tests how AIService
 * parses intent and rerank replies and cleans answers. SeedAsync builds engine-backed services
 * with a notebook and its default session, and optionally one file already split into three
 * chunks. RecordingChat rebuilds ChatService and its retrieval over a RecordingProvider so a test
 * can inspect each prompt and history sent to the model. The smaller cases construct AIService
 * directly over FakeProvider, which returns one fixed reply to every call.
 */
using System.Runtime.CompilerServices;
using LearningUtils.Core.AI;
using LearningUtils.Core.Configuration;
using LearningUtils.Core.Models;
using LearningUtils.Core.Persistence;
using LearningUtils.Core.Prompts;
using LearningUtils.Core.Retrieval;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace LearningUtils.Core.Tests;

public class ChatTests
{
    /// <summary>
    /// Each chunk covers a different topic, so a test can tell which chunk an answer used:
    /// "glucose" appears only in the first and "ATP" only in the second.
    /// </summary>
    private static readonly string[] Texts =
    [
        "Photosynthesis turns light, water and carbon dioxide into glucose. Oxygen is released as a by-product.",
        "Mitochondria are the powerhouse of the cell. Mitochondria produce ATP through cellular respiration.",
        "Rivers carry sediment to the sea. Deltas form where rivers slow down.",
    ];

    [Fact]
    public async Task A_question_gets_a_streamed_cited_answer_that_is_saved_with_sources_and_plan()
    {
        var (sp, sessionId, nbId) = await SeedAsync();
        // Disposes the seeded provider when the test ends.
        await using var _ = sp;
        // The timestamp is taken before the turn so the final assertion can prove the turn moved
        // UpdatedAt forward.
        var before = (await Db(sp).Notebooks.SingleAsync()).UpdatedAt;
        var phases = new List<ChatPhase>();
        var progress = new List<string>();

        var result = await sp.GetRequiredService<ChatService>().SendAsync(sessionId, "What does photosynthesis produce?", phases.Add, progress.Add);

        var answer = result.AssistantMessage.Content;
        Assert.Equal([ChatPhase.Understanding, ChatPhase.Searching, ChatPhase.Writing], phases);
        // Progress text is cumulative: the last update must start with the first.
        Assert.StartsWith(progress[0], progress[^1]);
        var db = Db(sp);
        // Ordered by CreatedAt, the user's question must come before the saved answer.
        var saved = await db.Messages.Where(m => m.SessionId == sessionId).OrderBy(m => m.CreatedAt).ToListAsync();
        Assert.Equal(["user", "assistant"], saved.Select(m => m.Role));
        Assert.Equal(answer, saved[1].Content);
        // Exactly one saved source must hold the glucose chunk, and the answer must cite it by
        // that source's Index right after the word.
        var glucose = Assert.Single(saved[1].Sources, s => s.FullText!.Contains("glucose"));
        Assert.Contains($"glucose [{glucose.Index}]", answer);
        // The classified intent is stored on the assistant message as its Plan.
        Assert.Equal(result.Intent.Kind, saved[1].Plan!.Kind);
        // The session takes its name from the first question asked in it.
        Assert.Equal("What does photosynthesis produce?", (await db.Sessions.SingleAsync()).Name);
        Assert.True((await db.Notebooks.SingleAsync(n => n.Id == nbId)).UpdatedAt > before);
    }

    [Fact]
    public async Task A_follow_up_is_rewritten_against_the_last_eight_messages_before_retrieval()
    {
        var (sp, sessionId, _) = await SeedAsync();
        await using var _ = sp;
        var db = Db(sp);
        // Ten alternating user and assistant messages, one second apart and ten minutes in the
        // past, so they sort in order and before the new turn.
        var t = DateTimeOffset.UtcNow.AddMinutes(-10);
        for (var i = 0; i < 10; i++)
            db.Messages.Add(new ChatMessage { SessionId = sessionId, Role = i % 2 == 0 ? "user" : "assistant", Content = $"message {i} about mitochondria", CreatedAt = t.AddSeconds(i) });
        await db.SaveChangesAsync();
        var (chat, recorder) = RecordingChat(sp);

        await chat.SendAsync(sessionId, "What do they produce?", null, null);

        // Only the last eight messages (2 to 9) reach the rewrite prompt, so message 1 is absent
        // and message 2 present.
        var rewrite = recorder.Calls.Single(c => c.Instructions == RetrievalPrompts.QueryRewriteInstruction);
        Assert.DoesNotContain("message 1 ", rewrite.Prompt);
        Assert.Contains("message 2 ", rewrite.Prompt);
        var hyde = recorder.Calls.Single(c => c.Instructions == RetrievalPrompts.HydeInstruction);
        // The HyDE prompt is the trimmed rewrite reply. Its "mitochondria" can only have come from
        // the history, which proves retrieval used the rewritten question and not "What do they
        // produce?".
        Assert.Equal(rewrite.Reply.Trim(), hyde.Prompt);
        Assert.Contains("mitochondria", hyde.Prompt);
        // The single answer-streaming call, the only one that records a history, also gets exactly
        // eight prior messages.
        Assert.Equal(8, recorder.Calls.Single(c => c.History is not null).History!.Count);
    }

    [Fact]
    public async Task A_question_with_several_parts_retrieves_each_part_separately()
    {
        var (sp, sessionId, _) = await SeedAsync();
        await using var _ = sp;
        var (chat, recorder) = RecordingChat(sp);

        var result = await chat.SendAsync(sessionId, "What does photosynthesis produce? What do mitochondria produce?", null, null);

        Assert.Equal(2, result.Intent.SubQuestions!.Count);
        // Each sub-question gets its own HyDE call, in the same order as in the intent.
        Assert.Equal(result.Intent.SubQuestions, recorder.Calls.Where(c => c.Instructions == RetrievalPrompts.HydeInstruction).Select(c => c.Prompt));
        // The answer must draw on both the photosynthesis and the mitochondria chunks.
        Assert.Contains("glucose", result.AssistantMessage.Content);
        Assert.Contains("ATP", result.AssistantMessage.Content);
    }

    [Fact]
    public async Task A_question_in_an_empty_notebook_gets_the_empty_notebook_answer_and_no_sources()
    {
        // No file is added, so the notebook has nothing to retrieve.
        var (sp, sessionId, _) = await SeedAsync(withChunks: false);
        await using var _ = sp;

        var result = await sp.GetRequiredService<ChatService>().SendAsync(sessionId, "What does photosynthesis produce?", null, null);

        Assert.Contains("The notebook is empty", result.AssistantMessage.Content);
        Assert.Empty(result.AssistantMessage.Sources);
    }

    [Fact]
    public async Task A_turn_fails_clearly_for_a_missing_session_or_a_missing_model()
    {
        await using var sp = await TestServices.BuildAsync();
        var chat = sp.GetRequiredService<ChatService>();
        // An unknown session id fails before the model is even consulted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => chat.SendAsync(Guid.NewGuid(), "Hello?", null, null));

        var nb = await sp.GetRequiredService<NotebookRepository>().CreateAsync("N");
        var sessionId = await sp.GetRequiredService<NotebookRepository>().GetOrCreateDefaultSessionAsync(nb.Id);
        // A real session without a ready model fails with a "not ready" message.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => chat.SendAsync(sessionId, "Hello?", null, null));
        Assert.Contains("not ready", ex.Message);
    }

    [Theory]
    [InlineData("not json", "Give me an overview of the notes", QueryKind.Overview, QueryDepth.Deep, QueryFormat.Prose, 0)]
    [InlineData("not json", "Show the results as a table", QueryKind.Other, QueryDepth.Standard, QueryFormat.Table, 0)]
    [InlineData("```json\n{\"kind\":\"overview\",\"depth\":\"brief\",\"format\":\"bullets\",\"parts\":[\"a?\",\"b?\"]}\n```", "a? b?", QueryKind.Overview, QueryDepth.Deep, QueryFormat.Bullets, 2)]
    [InlineData("{\"kind\":\"factoid\",\"depth\":\"brief\",\"format\":\"prose\",\"parts\":[\"a?\"]}", "a?", QueryKind.Factoid, QueryDepth.Brief, QueryFormat.Prose, 0)]
    public async Task Intent_output_is_parsed_or_replaced_by_the_default_with_the_heuristics(string reply, string question, QueryKind kind, QueryDepth depth, QueryFormat format, int parts)
    {
        var intent = await Ai(reply).ClassifyIntentAsync(question, []);
        // The ?? 0 treats null SubQuestions the same as none.
        Assert.Equal((kind, depth, format, parts), (intent.Kind, intent.Depth, intent.Format, intent.SubQuestions?.Count ?? 0));
    }

    [Theory]
    [InlineData("[5, 1, -1, 1, 0]", new[] { 1, 0 })]
    [InlineData("The best is the second one.", null)]
    public async Task Rerank_keeps_only_in_range_indices_once_and_is_null_when_unparsable(string reply, int[]? expected)
    {
        var picks = await Ai(reply).RerankAsync("q", ["a", "b", "c"], 3);
        Assert.Equal(expected, picks?.ToArray());
    }

    [Theory]
    [InlineData("<think>only thinking</think>", 8000, false)]
    [InlineData("<think>x</think>Glucose [1].", 10, true)]
    public async Task The_answer_is_cleaned_and_sources_are_condensed_only_over_the_budget(string reply, int budget, bool condensed)
    {
        var phases = new List<ChatPhase>();
        var chunks = new[] { new ChatContextChunk { CitationIndex = 1, FileName = "a.txt", Text = Texts[0] } };

        var answer = await Ai(reply, budget).ChatAsync(chunks, [], "What is made?", QueryIntent.Default, phases.Add, null);

        Assert.Equal(condensed ? "Glucose [1]." : ChatPrompts.EmptyAnswerFallback(), answer);
        Assert.Equal(condensed ? new[] { ChatPhase.Condensing, ChatPhase.Writing } : [ChatPhase.Writing], phases);
    }

    private static LearningUtilsDbContext Db(IServiceProvider sp) => sp.GetRequiredService<LearningUtilsDbContext>();

    /// <summary>
    /// Builds AIService directly with default settings, so MaxChunkCharacters comes from the
    /// FakeProvider's budget.
    /// </summary>
    private static AIService Ai(string reply, int budget = 8000) =>
        new(new FakeProvider(reply, budget), Options.Create(new AppSettings()), NullLogger<AIService>.Instance);

    /// <summary>The app's ChatService, with the engine's provider wrapped so the test sees every call.</summary>
    private static (ChatService, RecordingProvider) RecordingChat(IServiceProvider sp)
    {
        var recorder = new RecordingProvider(sp.GetRequiredService<IAIProvider>());
        // The recorder is passed explicitly as the provider. ActivatorUtilities resolves every
        // other constructor argument from sp.
        var ai = ActivatorUtilities.CreateInstance<AIService>(sp, recorder);
        // Retrieval is built over the same recording AIService, so its rewrite and HyDE calls are
        // captured too.
        return (ActivatorUtilities.CreateInstance<ChatService>(sp, ai, ActivatorUtilities.CreateInstance<NotebookRetrieval>(sp, ai)), recorder);
    }

    private static async Task<(ServiceProvider, Guid SessionId, Guid NotebookId)> SeedAsync(bool withChunks = true)
    {
        // Without embeddings, retrieval in these tests runs over chunks that carry no vectors.
        var sp = await TestServices.BuildWithEngineAsync(embeddings: false);
        var repo = sp.GetRequiredService<NotebookRepository>();
        var nb = await repo.CreateAsync("Biology");
        var sessionId = await repo.GetOrCreateDefaultSessionAsync(nb.Id);
        if (withChunks)
        {
            var db = Db(sp);
            // The file's text is the three chunk texts joined by blank lines, and each chunk's
            // Position follows Texts order.
            var file = new NotebookFile { NotebookId = nb.Id, OriginalName = "biology.txt", ExtractedText = string.Join("\n\n", Texts) };
            for (var i = 0; i < Texts.Length; i++) file.Chunks.Add(new NotebookChunk { Position = i, Text = Texts[i], SectionKey = $"s{i}" });
            db.Files.Add(file);
            await db.SaveChangesAsync();
        }
        return (sp, sessionId, nb.Id);
    }

    /// <summary>
    /// Every call returns the same reply, whatever the prompt or instructions.
    /// </summary>
    private sealed class FakeProvider(string reply, int budget) : IAIProvider
    {
        public string Name => "fake";
        public bool IsAvailable => true;
        public int MaxChunkCharacters => budget;
        public Task<bool> EnsureReadyAsync(CancellationToken ct = default) => Task.FromResult(true);
        public Task<string> GenerateAsync(string prompt, string instructions, int? maxTokensHint = null, CancellationToken ct = default) => Task.FromResult(reply);
        public IAsyncEnumerable<string> GenerateStreamAsync(string prompt, string instructions, int? maxTokensHint = null, CancellationToken ct = default) =>
            GenerateChatStreamAsync([], prompt, instructions, maxTokensHint, ct);
        public async IAsyncEnumerable<string> GenerateChatStreamAsync(IReadOnlyList<(string Role, string Content)> history, string prompt, string instructions,
            int? maxTokensHint = null, [EnumeratorCancellation] CancellationToken ct = default)
        {
            // Yielding first makes the stream complete asynchronously, the way a real model stream
            // would.
            await Task.Yield();
            yield return reply;
        }
    }

    /// <summary>
    /// History is null for plain GenerateAsync calls. Reply is empty for chat-stream calls because
    /// their streamed output is not captured.
    /// </summary>
    private sealed record Call(string Prompt, string Instructions, string Reply, IReadOnlyList<(string Role, string Content)>? History);

    private sealed class RecordingProvider(IAIProvider inner) : IAIProvider
    {
        public List<Call> Calls { get; } = [];
        public string Name => inner.Name;
        public bool IsAvailable => inner.IsAvailable;
        public int MaxChunkCharacters => inner.MaxChunkCharacters;
        public Task<bool> EnsureReadyAsync(CancellationToken ct = default) => inner.EnsureReadyAsync(ct);
        public async Task<string> GenerateAsync(string prompt, string instructions, int? maxTokensHint = null, CancellationToken ct = default)
        {
            var reply = await inner.GenerateAsync(prompt, instructions, maxTokensHint, ct);
            // List<T> is not thread-safe, so the lock keeps overlapping calls from corrupting
            // Calls.
            lock (Calls) Calls.Add(new(prompt, instructions, reply, null));
            return reply;
        }
        /// <summary>
        /// Plain streaming calls pass through without being recorded.
        /// </summary>
        public IAsyncEnumerable<string> GenerateStreamAsync(string prompt, string instructions, int? maxTokensHint = null, CancellationToken ct = default) =>
            inner.GenerateStreamAsync(prompt, instructions, maxTokensHint, ct);
        public IAsyncEnumerable<string> GenerateChatStreamAsync(IReadOnlyList<(string Role, string Content)> history, string prompt, string instructions,
            int? maxTokensHint = null, CancellationToken ct = default)
        {
            // Chat calls are recorded when the stream is requested, before any of it is read.
            lock (Calls) Calls.Add(new(prompt, instructions, "", history));
            return inner.GenerateChatStreamAsync(history, prompt, instructions, maxTokensHint, ct);
        }
    }
}
