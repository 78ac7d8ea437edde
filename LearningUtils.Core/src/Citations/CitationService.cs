using System.Text.Json;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using LearningUtils.Core.Prompts;

namespace LearningUtils.Core.Citations;

/// <summary>
/// Gathers citation metadata for a source: a URL's page metadata, or the opening of a pasted text.
/// </summary>
public class CitationService
{
    private readonly HttpClient _http;

    public CitationService(HttpClient http) => _http = http;

    /// <summary>
    /// Never throws for an unreachable page: the result then holds the URL and a <see cref="CitationMetadata.Note"/>.
    /// </summary>
    public async Task<CitationMetadata> GetMetadataAsync(CitationSourceInput source, CancellationToken ct = default)
    {
        if (source.Type != CitationSourceType.Url) return FromText(source.Text);
        var url = source.Url.Trim();
        var accessed = DateOnly.FromDateTime(DateTime.Now);
        string html;
        try
        {
            using var resp = await _http.GetAsync(url, ct);
            resp.EnsureSuccessStatusCode();
            html = await resp.Content.ReadAsStringAsync(ct);
        }
        // A timeout surfaces as TaskCanceledException without the caller's token being cancelled.
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or UriFormatException
                                   || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            return new() { Type = CitationSourceType.Url, Url = url, Accessed = accessed,
                Note = $"The page could not be fetched ({ex.Message}); only its URL is known." };
        }
        return FromHtml(html, url, accessed);
    }

    /// <summary>
    /// Each field comes from the first source that has it: citation_* meta, then Open Graph and
    /// article:*, then JSON-LD, then the page's own &lt;title&gt; and author meta.
    /// </summary>
    private static CitationMetadata FromHtml(string html, string url, DateOnly accessed)
    {
        var doc = new HtmlParser().ParseDocument(html);
        var meta = doc.QuerySelectorAll("meta[content]")
            .Select(m => (Key: (m.GetAttribute("name") ?? m.GetAttribute("property") ?? "").Trim().ToLowerInvariant(),
                          Value: m.GetAttribute("content")!.Trim()))
            .Where(p => p.Key.Length > 0 && p.Value.Length > 0)
            .ToLookup(p => p.Key, p => p.Value);
        string? First(params string[] keys) => keys.SelectMany(k => meta[k]).FirstOrDefault();
        // article:author is often a profile URL rather than a name.
        List<string> Names(string key) => meta[key].Where(v => !v.StartsWith("http", StringComparison.OrdinalIgnoreCase)).ToList();

        var ld = JsonLd(doc);
        var authors = new[] { Names("citation_author"), Names("article:author"), ld.Authors, Names("author") }
            .FirstOrDefault(a => a.Count > 0) ?? [];
        var (date, precision) = ParseDate(First("citation_publication_date", "citation_date", "article:published_time") ?? ld.Date);
        var title = First("citation_title", "og:title") ?? ld.Title ?? doc.Title?.Trim();
        return new()
        {
            Type = CitationSourceType.Url, Url = url, Accessed = accessed,
            Title = string.IsNullOrEmpty(title) ? null : title,
            Authors = authors,
            Site = First("citation_journal_title", "citation_publisher", "og:site_name") ?? ld.Publisher,
            Published = date, DatePrecision = precision,
        };
    }

    /// <summary>
    /// Reads the first JSON-LD node that describes a work (has a headline, author or datePublished),
    /// looking inside arrays and @graph.
    /// </summary>
    private static (string? Title, List<string> Authors, string? Date, string? Publisher) JsonLd(IDocument doc)
    {
        foreach (var script in doc.QuerySelectorAll("script[type='application/ld+json']"))
        {
            JsonDocument json;
            // Pages often carry broken JSON-LD; such a block is skipped.
            try { json = JsonDocument.Parse(script.TextContent); } catch (JsonException) { continue; }
            using (json)
            {
                var work = Nodes(json.RootElement).FirstOrDefault(n =>
                    n.TryGetProperty("headline", out _) || n.TryGetProperty("author", out _) || n.TryGetProperty("datePublished", out _));
                if (work.ValueKind != JsonValueKind.Object) continue;
                return (Text(work, "headline") ?? Text(work, "name"),
                        Names(work, "author").ToList(), Text(work, "datePublished"), Names(work, "publisher").FirstOrDefault());
            }
        }
        return (null, [], null, null);
    }

    private static IEnumerable<JsonElement> Nodes(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Array => e.EnumerateArray().SelectMany(Nodes),
        JsonValueKind.Object when e.TryGetProperty("@graph", out var g) => Nodes(g),
        JsonValueKind.Object => [e],
        _ => [],
    };

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString()!.Trim() is { Length: > 0 } s ? s : null;

    /// <summary>A person or organisation given as a string, an object with a name, or an array of those.</summary>
    private static IEnumerable<string> Names(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v)) return [];
        var items = v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().ToList() : [v];
        return items.Select(i => i.ValueKind == JsonValueKind.String ? i.GetString()?.Trim()
                                 : i.ValueKind == JsonValueKind.Object ? Text(i, "name") : null)
                    .OfType<string>().Where(s => s.Length > 0);
    }

    /// <summary>
    /// "2021" → Year, "2021-03" or "2021/03" → Month, a full date or timestamp → Day (as written,
    /// without converting time zones); anything else that parses as a date → Day.
    /// </summary>
    private static (DateOnly? Date, DatePrecision Precision) ParseDate(string? raw)
    {
        raw = raw?.Trim();
        if (string.IsNullOrEmpty(raw)) return (null, DatePrecision.None);
        var m = Regex.Match(raw, @"^([12]\d{3})(?:[-/.](\d{1,2})(?:[-/.](\d{1,2}))?)?(?!\d)");
        if (m.Success)
        {
            var year = int.Parse(m.Groups[1].Value);
            var month = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
            var day = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0;
            if (month is < 1 or > 12) return (new DateOnly(year, 1, 1), DatePrecision.Year);
            if (day < 1 || day > DateTime.DaysInMonth(year, month)) return (new DateOnly(year, month, 1), DatePrecision.Month);
            return (new DateOnly(year, month, day), DatePrecision.Day);
        }
        return DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? (DateOnly.FromDateTime(d), DatePrecision.Day) : (null, DatePrecision.None);
    }

    /// <summary>The first non-blank line is the title; the opening lines go along as the excerpt.</summary>
    private static CitationMetadata FromText(string? text)
    {
        var lines = (text ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Take(5).ToList();
        return new()
        {
            Type = CitationSourceType.Text,
            Title = lines.Count > 0 ? PromptHelpers.Cut(lines[0], 200) : null,
            Excerpt = lines.Count > 0 ? PromptHelpers.Cut(string.Join("\n", lines), 600) : null,
        };
    }
}
