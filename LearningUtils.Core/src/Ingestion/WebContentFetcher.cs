using System.Text;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using LearningUtils.Core.Ingestion.Extractors;

namespace LearningUtils.Core.Ingestion;

/// <summary>
/// Reads a web page as a notebook source: its title and the main text, with headings as
/// Markdown "#" lines and tables as pipe tables. Pages built by scripts are rendered by the
/// <see cref="IJsPageFetcher"/> when the served HTML holds almost no text.
/// </summary>
public class WebContentFetcher
{
    /// <summary>Below this many characters the served page counts as built by scripts.</summary>
    private const int MinStaticText = 200;

    private static readonly HashSet<string> Skipped =
        ["script", "style", "noscript", "template", "svg", "nav", "footer", "aside", "form", "iframe", "button"];
    private static readonly HashSet<string> Blocks =
        ["p", "div", "section", "article", "main", "ul", "ol", "li", "pre", "blockquote", "dl", "dt", "dd",
         "figure", "figcaption", "h1", "h2", "h3", "h4", "h5", "h6", "table", "hr", "details", "summary"];

    private readonly HttpClient _http;
    private readonly IJsPageFetcher _js;

    public WebContentFetcher(HttpClient http, IJsPageFetcher js)
    {
        _http = http;
        _js = js;
        // Some sites refuse requests that name no client.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("LearningUtils/1.0");
    }

    /// <summary>Returns the page title (the URL when it has none) and its main text.</summary>
    public async Task<(string Title, string Text)> FetchAsync(string url, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new ExtractionException($"Not a web address: {url}", null);

        string html;
        try
        {
            using var response = await _http.GetAsync(uri, ct);
            if (!response.IsSuccessStatusCode)
                throw new ExtractionException($"Could not load {url}: HTTP {(int)response.StatusCode} {response.ReasonPhrase}", null);
            html = await response.Content.ReadAsStringAsync(ct);
        }
        catch (HttpRequestException ex)
        {
            throw new ExtractionException($"Could not reach {url}: {ex.Message}", ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new ExtractionException($"Could not reach {url}: the request timed out", ex);
        }

        var page = Read(html, url);
        if (page.Text.Length < MinStaticText && _js.IsAvailable)
        {
            var rendered = await _js.FetchAsync(url, ct);
            if (rendered.Success) page = Read(rendered.Html, url);
        }
        return page;
    }

    private static (string Title, string Text) Read(string html, string url)
    {
        var doc = new HtmlParser().ParseDocument(html);
        var title = Squash(doc.Title ?? "");
        // The main or article element holds the page's own content when the site marks it.
        var root = doc.QuerySelector("main") ?? doc.QuerySelector("article") ?? doc.Body;
        var blocks = new List<string>();
        var line = new StringBuilder();
        if (root is not null) Walk(root, blocks, line);
        Flush(blocks, line);
        return (title.Length > 0 ? title : url, string.Join("\n\n", blocks.Where(b => b.Length > 0)));
    }

    private static void Walk(INode node, List<string> blocks, StringBuilder line)
    {
        foreach (var child in node.ChildNodes)
        {
            if (child is IText text) line.Append(text.Data);
            if (child is not IElement e || Skipped.Contains(e.LocalName)) continue;
            if (e.LocalName == "br") line.Append(' ');
            else if (!Blocks.Contains(e.LocalName)) Walk(e, blocks, line);
            else
            {
                Flush(blocks, line);
                if (e.LocalName is ['h', >= '1' and <= '6'])
                    blocks.Add(new string('#', e.LocalName[1] - '0') + " " + Squash(e.TextContent));
                else if (e.LocalName == "table")
                    blocks.Add(Table(e));
                else
                {
                    if (e.LocalName == "li") line.Append("- ");
                    Walk(e, blocks, line);
                    Flush(blocks, line);
                }
            }
        }
    }

    /// <summary>Ends the current block; one with no letter or digit (a lone bullet, spacing) is dropped.</summary>
    private static void Flush(List<string> blocks, StringBuilder line)
    {
        var text = Squash(line.ToString());
        if (text.Any(char.IsLetterOrDigit)) blocks.Add(text);
        line.Clear();
    }

    private static string Table(IElement table)
    {
        var rows = table.QuerySelectorAll("tr")
            .Select(tr => tr.Children.Where(c => c.LocalName is "td" or "th")
                .Select(c => Squash(c.TextContent).Replace('|', '/')).ToList())
            .Where(r => r.Count > 0).ToList();
        if (rows.Count == 0) return "";
        var lines = rows.Select(r => "| " + string.Join(" | ", r) + " |").ToList();
        lines.Insert(1, "|" + string.Concat(Enumerable.Repeat(" --- |", rows[0].Count)));
        return string.Join("\n", lines);
    }

    private static string Squash(string s) => Regex.Replace(s, @"\s+", " ").Trim();
}
