/*
 * Tests citation style naming, page metadata extraction with its order of sources and date
 * precision, and bibliography generation through CitationGenerationService. Each page is a Site
 * built from a head fragment by Page, and its Url becomes a source through Url. Generate drains
 * the streamed generation, collects every yielded text and status line, and pulls the "N. entry"
 * lines from the last text. Tests without an engine check that generation fails on the model
 * before fetching anything.
 */
using System.Text.RegularExpressions;
using LearningUtils.Core.AI;
using LearningUtils.Core.Citations;
using Microsoft.Extensions.DependencyInjection;

namespace LearningUtils.Core.Tests;

public class CitationTests
{
    /// <summary>
    /// Wraps a head fragment in a minimal full HTML document with a one-paragraph body.
    /// </summary>
    private static Site Page(string head) => new($"<!DOCTYPE html><html><head>{head}</head><body><p>Body</p></body></html>");

    /// <summary>
    /// URL sources carry empty Text, because their content comes from the fetched page.
    /// </summary>
    private static CitationSourceInput Url(string url) => new() { Type = CitationSourceType.Url, Url = url, Text = "" };

    /// <summary>Runs a generation; returns every yielded text, the status lines and the numbered entries of the last text.</summary>
    private static async Task<(List<string> Texts, List<string> Statuses, List<string> Entries)> Generate(
        CitationGenerationService gen, List<CitationSourceInput> sources, CitationStyle style, string? system = null, string? instruction = null)
    {
        var (texts, statuses) = (new List<string>(), new List<string>());
        await foreach (var t in gen.GenerateStreamAsync(sources, style, system, instruction, statuses.Add)) texts.Add(t);
        // Multiline mode matches each "digits. text" line and keeps the text. If nothing was
        // yielded, the list is empty.
        var entries = Regex.Matches(texts.LastOrDefault() ?? "", @"^\d+\. (.+)$", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToList();
        return (texts, statuses, entries);
    }

    [Fact]
    public void Styles_round_trip_through_their_stored_names_and_unknown_names_give_apa()
    {
        // All six styles must survive a round trip through their raw names. Null and unrecognised
        // names fall back to APA.
        Assert.Equal(6, CitationStyleInfo.All.Count);
        foreach (var style in CitationStyleInfo.All)
            Assert.Equal(style, CitationStyleInfo.FromRaw(CitationStyleInfo.RawValue(style)));
        Assert.Equal(["APA 7", "Harvard", "MLA 9", "Chicago 17", "IEEE", "Vancouver"], CitationStyleInfo.All.Select(CitationStyleInfo.RawValue));
        Assert.Equal(CitationStyle.Apa, CitationStyleInfo.FromRaw(null));
        Assert.Equal(CitationStyle.Apa, CitationStyleInfo.FromRaw("Turabian"));
    }

    private const string Ld = """
        <script type="application/ld+json">{"@graph":[{"@type":"WebSite","name":"Ld Site"},
        {"@type":"NewsArticle","headline":"Ld Title","author":[{"@type":"Person","name":"Ld Author"},"Ld Second"],
        "datePublished":"2019-07","publisher":{"@type":"Organization","name":"Ld Press"}}]}</script>
        """;
    /// <summary>
    /// The first article:author is a URL, and the rows below expect only "Og Author", so URL-shaped
    /// authors are skipped.
    /// </summary>
    private const string Og = """
        <meta property="og:title" content="Og Title"><meta property="og:site_name" content="Og Site">
        <meta property="article:author" content="https://social.example/og.author"><meta property="article:author" content="Og Author">
        <meta property="article:published_time" content="2020-02-03T08:00:00Z">
        """;
    /// <summary>
    /// Two citation_author tags and a date written with slashes.
    /// </summary>
    private const string Cit = """
        <meta name="citation_title" content="Cit Title"><meta name="citation_author" content="Cit, Anna">
        <meta name="citation_author" content="Cit, Ben"><meta name="citation_journal_title" content="Cit Journal">
        <meta name="citation_publication_date" content="2021/05/06">
        """;
    /// <summary>
    /// The padded title must come out trimmed with single spaces.
    /// </summary>
    private const string Plain = """<title> Plain  Title </title><meta name="author" content="Plain Author">""";

    [Theory]
    [InlineData(Plain + Ld + Og + Cit, "Cit Title", "Cit, Anna|Cit, Ben", "Cit Journal", "2021-05-06")]
    [InlineData(Plain + Ld + Og, "Og Title", "Og Author", "Og Site", "2020-02-03")]
    [InlineData(Plain + Ld, "Ld Title", "Ld Author|Ld Second", "Ld Press", "2019-07-01")]
    [InlineData(Plain, "Plain Title", "Plain Author", null, null)]
    public async Task Each_field_comes_from_citation_meta_then_open_graph_then_json_ld_then_the_title(
        string head, string title, string authors, string? site, string? date)
    {
        await using var sp = await TestServices.BuildAsync();
        using var page = Page(head);
        var m = await sp.GetRequiredService<CitationService>().GetMetadataAsync(Url(page.Url));
        Assert.Equal((title, authors, site, date, page.Url), (m.Title, string.Join("|", m.Authors), m.Site, m.Published?.ToString("yyyy-MM-dd"), m.Url));
        // Accessed is today's local date, and a page fetched without trouble carries no Note.
        Assert.Equal(DateOnly.FromDateTime(DateTime.Now), m.Accessed);
        Assert.Null(m.Note);
    }

    [Theory]
    [InlineData("2018", "2018-01-01", DatePrecision.Year)]
    [InlineData("2018-11", "2018-11-01", DatePrecision.Month)]
    [InlineData("2018-11-05T23:30:00-08:00", "2018-11-05", DatePrecision.Day)]
    [InlineData("November 5, 2018", "2018-11-05", DatePrecision.Day)]
    [InlineData("soon", null, DatePrecision.None)]
    public async Task The_published_date_keeps_only_as_much_as_the_page_gives(string raw, string? date, DatePrecision precision)
    {
        await using var sp = await TestServices.BuildAsync();
        using var page = Page($"""<meta name="citation_publication_date" content="{raw}">""");
        var m = await sp.GetRequiredService<CitationService>().GetMetadataAsync(Url(page.Url));
        Assert.Equal((date, precision), (m.Published?.ToString("yyyy-MM-dd"), m.DatePrecision));
    }

    [Fact]
    public async Task Generation_fails_clearly_when_no_model_can_be_started()
    {
        await using var sp = await TestServices.BuildAsync();
        var statuses = new List<string>();
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(async () =>
        {
            // The service is an async iterator, so the exception only appears once enumeration
            // starts, which is why the loop drains it.
            await foreach (var _ in sp.GetRequiredService<CitationGenerationService>().GenerateStreamAsync(
                [Url("http://127.0.0.1:9/")], CitationStyle.Apa, null, null, statuses.Add)) { }
        });
        Assert.Contains("model", ex.Message);
        // No status line at all means readiness is checked before any source is fetched.
        Assert.Empty(statuses);
    }

    [Fact]
    public async Task Two_pages_and_a_pasted_text_become_a_three_entry_bibliography_in_apa_and_again_in_ieee()
    {
        await using var sp = await TestServices.BuildWithEngineAsync(embeddings: false);
        var gen = sp.GetRequiredService<CitationGenerationService>();
        using Site cit = Page(Cit), og = Page(Og + Ld);
        List<CitationSourceInput> sources = [Url(cit.Url), Url(og.Url),
            new() { Type = CitationSourceType.Text, Url = "", Text = "\n  Notes on River Deltas\nSediment builds up where rivers meet the sea." }];
        var results = new List<List<string>>();
        foreach (var style in new[] { CitationStyle.Apa, CitationStyle.Ieee })
        {
            var (texts, statuses, entries) = await Generate(gen, sources, style);
            // One fetch status per source in order, then one writing status that names the style.
            Assert.Equal(["Fetching source 1 of 3…", "Fetching source 2 of 3…", "Fetching source 3 of 3…",
                $"Writing {CitationStyleInfo.RawValue(style)} citations…"], statuses);
            Assert.True(texts.Count > 1);
            // Streamed texts are cumulative: each yield must start with the one before it.
            Assert.All(texts.Zip(texts.Skip(1)), p => Assert.StartsWith(p.First, p.Second));
            Assert.Equal(3, entries.Count);
            // Entries keep source order, and the citation-meta authors appear as given.
            Assert.Contains("Cit Title", entries[0]);
            Assert.Contains("Cit, Anna", entries[0]);
            Assert.Contains("Og Title", entries[1]);
            Assert.Contains("Notes on River Deltas", entries[2]);
            results.Add(entries);
        }
        // The same sources in APA and in IEEE must give different entries.
        Assert.NotEqual(results[0], results[1]);
    }

    [Fact]
    public async Task Custom_system_prompt_and_instruction_reach_the_model()
    {
        await using var sp = await TestServices.BuildWithEngineAsync(embeddings: false);
        var model = new RecordingProvider(sp.GetRequiredService<IAIProvider>());
        // Built by hand so the model provider is the recorder, while metadata still comes from the
        // real CitationService.
        var gen = new CitationGenerationService(sp.GetRequiredService<CitationService>(), model);
        using var page = Page(Cit);
        var (_, _, entries) = await Generate(gen, [Url(page.Url)], CitationStyle.Mla, "Prefer British spelling.", "Add the DOI if given.");
        // The style line opens the instructions and the custom system text follows on a new line
        // at the end. The extra instruction is appended to the prompt after a blank line.
        Assert.StartsWith("You write bibliography entries in MLA 9 style.", model.Instructions);
        Assert.EndsWith("\nPrefer British spelling.", model.Instructions);
        Assert.EndsWith("\n\nAdditional instructions: Add the DOI if given.", model.Prompt);
        Assert.Contains("Cit Title", Assert.Single(entries));
    }

    [Fact]
    public async Task An_unreachable_or_malformed_url_still_gets_an_entry_and_a_status_note()
    {
        await using var sp = await TestServices.BuildWithEngineAsync(embeddings: false);
        const string dead = "http://127.0.0.1:9/gone";
        using var page = Page(Cit);
        var (_, statuses, entries) = await Generate(sp.GetRequiredService<CitationGenerationService>(),
            [Url(dead), Url("www.example.org/page"), Url(page.Url)], CitationStyle.Apa);
        // Both bad sources report a per-source note but are still cited, each entry containing the
        // URL exactly as given.
        Assert.Contains(statuses, s => s.StartsWith("Source 1: The page could not be fetched"));
        Assert.Contains(statuses, s => s.StartsWith("Source 2: The page could not be fetched"));
        Assert.Equal(3, entries.Count);
        Assert.Contains(dead, entries[0]);
        Assert.Contains("www.example.org/page", entries[1]);
    }

    /// <summary>Passes everything to the real provider and keeps the last prompt and instructions it was given.</summary>
    private sealed class RecordingProvider(IAIProvider inner) : IAIProvider
    {
        public string Prompt { get; private set; } = "";
        public string Instructions { get; private set; } = "";
        public string Name => inner.Name;
        public bool IsAvailable => inner.IsAvailable;
        public int MaxChunkCharacters => inner.MaxChunkCharacters;
        public Task<bool> EnsureReadyAsync(CancellationToken ct = default) => inner.EnsureReadyAsync(ct);
        /// <summary>
        /// Generation must use streaming only. Any other call throws and fails the test.
        /// </summary>
        public Task<string> GenerateAsync(string prompt, string instructions, int? maxTokensHint = null, CancellationToken ct = default) =>
            throw new NotSupportedException();
        /// <summary>
        /// Keeps only the most recent prompt and instructions before passing the call on.
        /// </summary>
        public IAsyncEnumerable<string> GenerateStreamAsync(string prompt, string instructions, int? maxTokensHint = null, CancellationToken ct = default)
        {
            (Prompt, Instructions) = (prompt, instructions);
            return inner.GenerateStreamAsync(prompt, instructions, maxTokensHint, ct);
        }
        public IAsyncEnumerable<string> GenerateChatStreamAsync(IReadOnlyList<(string Role, string Content)> history, string prompt,
            string instructions, int? maxTokensHint = null, CancellationToken ct = default) => throw new NotSupportedException();
    }
}
