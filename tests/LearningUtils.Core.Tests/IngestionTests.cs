/*
 * Exercises IngestionService end to end against a fresh service provider per test. Each test
 * creates a notebook, adds a file or URL, and checks what was stored: the extracted text, chunk
 * positions and section keys, embeddings, and table-of-contents entries. The Docx, Pptx and Pdf
 * helpers build the input documents in memory, and Site serves web pages locally. Steps records
 * progress reports so their order can be compared. Renderer feeds fixed HTML to WebContentFetcher.
 * Tests built with BuildWithEngineAsync expect embeddings and summaries, while those built with
 * BuildAsync expect neither.
 */
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using LearningUtils.Core.Ingestion;
using LearningUtils.Core.Ingestion.Extractors;
using LearningUtils.Core.Models;
using LearningUtils.Core.Persistence;
using LearningUtils.Core.Retrieval;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using D = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace LearningUtils.Core.Tests;

/// <summary>Adding files and web pages to a notebook, with and without the AI engines.</summary>
public class IngestionTests
{
    /// <summary>
    /// These are the progress messages in the order AddFileAsync reports them. The same sequence is
    /// expected with and without the engines, so both tests compare against this one array.
    /// </summary>
    private static readonly string[] Statuses = ["Extracting…", "Embedding…", "Building contents…", "Ready"];

    [Fact]
    public async Task Each_file_type_is_added_with_its_text_ordered_chunks_embeddings_and_contents()
    {
        // Each test owns its provider and temporary data folder, and await using disposes the
        // provider when the test ends.
        await using var sp = await TestServices.BuildWithEngineAsync();
        var nb = await sp.GetRequiredService<NotebookRepository>().CreateAsync("Biology");
        var ingestion = sp.GetRequiredService<IngestionService>();
        var files = new (string Name, byte[] Data, string Phrase, TocOrigin Origin)[]
        {
            ("notes.txt", Encoding.UTF8.GetBytes("# Photosynthesis\nPlants turn light into sugar.\n\n# Respiration\nCells burn sugar for energy."),
                "Plants turn light into sugar.", TocOrigin.Heading),
            ("essay.docx", Docx("Enzymes speed up reactions.", "Each enzyme fits one substrate."), "Enzymes speed up reactions.", TocOrigin.Generated),
            ("deck.pptx", Pptx(("Genes", "DNA carries genes."), ("Proteins", "Ribosomes build proteins.")), "Ribosomes build proteins.", TocOrigin.Heading),
            ("memo.rtf", Encoding.UTF8.GetBytes(@"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0 Osmosis moves water.\par Diffusion moves solutes na\u239\'efvely.}"),
                "Diffusion moves solutes naïvely.", TocOrigin.Generated),
            ("paper.pdf", Pdf((72, 700, "Mitosis splits one cell into two.")), "Mitosis splits one cell into two.", TocOrigin.Generated),
        };
        var steps = new Steps();
        // Only notes.txt receives the progress sink, so steps holds exactly one run of the
        // statuses; passing it to every file would repeat the sequence five times.
        foreach (var (name, data, _, _) in files) await ingestion.AddFileAsync(nb.Id, name, data, name == "notes.txt" ? steps : null);

        Assert.Equal(Statuses, steps);
        // Include is needed so each file's Chunks collection is filled from the database.
        var stored = await sp.GetRequiredService<LearningUtilsDbContext>().Files.Include(f => f.Chunks).ToListAsync();
        foreach (var (name, _, phrase, origin) in files)
        {
            // The predicate form of Assert.Single also fails if the same name was stored twice.
            var file = Assert.Single(stored, f => f.OriginalName == name);
            Assert.Contains(phrase, file.ExtractedText);
            var chunks = file.Chunks.OrderBy(c => c.Position).ToList();
            // Sorted positions must run from 0 with no gaps or repeats; with three chunks they
            // must equal exactly 0, 1, 2.
            Assert.Equal(Enumerable.Range(0, chunks.Count), chunks.Select(c => c.Position));
            Assert.Contains(chunks, c => c.Text.Contains(phrase));
            // A null embedding fails this assertion just as an empty one does.
            Assert.All(chunks, c => Assert.NotEmpty(c.Embedding!));
            Assert.All(file.TableOfContents, e => Assert.Equal(origin, e.Origin));
            Assert.All(file.TableOfContents, e => Assert.False(string.IsNullOrWhiteSpace(e.Summary)));
            // The last contents entry must end at the last chunk, so the entries reach the end of
            // the file; with chunks at positions 0 to 3, the final LastPosition must be 3.
            Assert.Equal(chunks[^1].Position, file.TableOfContents[^1].LastPosition);
        }
        // The two headings in notes.txt must give exactly two chunks, each keyed by the heading it
        // sits under.
        Assert.Equal(["Photosynthesis", "Respiration"], stored.Single(f => f.OriginalName == "notes.txt").Chunks.OrderBy(c => c.Position).Select(c => c.SectionKey));
    }

    [Fact]
    public async Task A_web_page_is_added_under_its_title_with_its_main_text()
    {
        await using var sp = await TestServices.BuildWithEngineAsync();
        var nb = await sp.GetRequiredService<NotebookRepository>().CreateAsync("Web");
        // The text inside the nav, footer, style and script elements must not reach the
        // extraction. The b, ul and heading tags check that inline markup is flattened, that list
        // items become dash lines, and that h1 and h2 become # and ##.
        using var site = new Site("<html><head><title>Cell notes</title><style>p{}</style></head><body><nav>Home About</nav><main>" +
            "<h1>Cells</h1><p>Cells are the <b>units</b> of life.</p><ul><li>Plant cells</li><li>Animal cells</li></ul>" +
            "<h2>Mitochondria</h2><p>Mitochondria make ATP.</p><script>track()</script></main><footer>Imprint</footer></body></html>");

        // The returned file is checked directly, since its Chunks and TableOfContents are already
        // filled in.
        var file = await sp.GetRequiredService<IngestionService>().AddUrlAsync(nb.Id, site.Url);

        // The page title, not the URL, becomes the file's name.
        Assert.Equal("Cell notes", file.OriginalName);
        Assert.Equal("# Cells\n\nCells are the units of life.\n\n- Plant cells\n\n- Animal cells\n\n## Mitochondria\n\nMitochondria make ATP.", file.ExtractedText);
        Assert.Equal(["Cells", "Mitochondria"], file.Chunks.Select(c => c.SectionKey));
        Assert.All(file.Chunks, c => Assert.NotEmpty(c.Embedding!));
        Assert.Equal(["Cells", "Mitochondria"], file.TableOfContents.Select(e => e.Title));
        Assert.All(file.TableOfContents, e => Assert.NotNull(e.Summary));
    }

    [Fact]
    public async Task A_pdf_table_comes_out_as_a_titled_Markdown_table()
    {
        await using var sp = await TestServices.BuildWithEngineAsync();
        var nb = await sp.GetRequiredService<NotebookRepository>().CreateAsync("Paper");
        // Items sharing a y value line up at x 72, 200 and 320. The three rows, at y 690, 676 and
        // 662, are 14 points apart, while the sentence at y 720 sits 30 points above the header
        // row.
        var pdf = Pdf((72, 720, "The models were compared on one test set."),
            (72, 690, "Model"), (200, 690, "Accuracy"), (320, 690, "Loss"),
            (72, 676, "Baseline"), (200, 676, "81.2"), (320, 676, "0.52"),
            (72, 662, "Ours"), (200, 662, "93.4"), (320, 662, "0.21"));

        var file = await sp.GetRequiredService<IngestionService>().AddFileAsync(nb.Id, "paper.pdf", pdf);

        Assert.Contains("| Model | Accuracy | Loss |\n| --- | --- | --- |\n| Baseline | 81.2 | 0.52 |\n| Ours | 93.4 | 0.21 |", file.ExtractedText);
        // The whole text must fit in one chunk, so the caption and the table are checked side by
        // side.
        var lines = Assert.Single(file.Chunks).Text.Split('\n');
        var header = Array.IndexOf(lines, "| Model | Accuracy | Loss |");
        // The sentence above the table is its caption, which the model titles it by.
        Assert.Equal("Table: The models were compared on one test set.", lines[header - 1]);
    }

    /// <summary>
    /// Each row names either a file, added as the bytes 1, 2, 3, or a path. A path is used as is
    /// when it starts with http; otherwise it is appended to the local Site's URL, where "missing"
    /// gets a 404.
    /// </summary>
    [Theory]
    [InlineData("notes.xyz", null, "Unsupported file type: .xyz")]
    [InlineData("broken.docx", null, "Could not read file: broken.docx")]
    [InlineData(null, "missing", "Could not load ")]
    [InlineData(null, "http://127.0.0.1:9/", "Could not reach http://127.0.0.1:9/")]
    public async Task Bad_sources_fail_with_a_clear_message_and_leave_nothing_behind(string? fileName, string? path, string message)
    {
        await using var sp = await TestServices.BuildAsync();
        var nb = await sp.GetRequiredService<NotebookRepository>().CreateAsync("N");
        var ingestion = sp.GetRequiredService<IngestionService>();
        // The site is started for every row, though only the "missing" row requests it.
        using var site = new Site("");

        var ex = await Assert.ThrowsAsync<ExtractionException>(() => fileName is not null
            ? ingestion.AddFileAsync(nb.Id, fileName, [1, 2, 3])
            : ingestion.AddUrlAsync(nb.Id, path!.StartsWith("http") ? path : site.Url + path));

        // Only the message prefix is compared, so any text after it may vary.
        Assert.StartsWith(message, ex.Message);
        // A failed add must leave no file row behind.
        Assert.Empty(await sp.GetRequiredService<LearningUtilsDbContext>().Files.ToListAsync());
    }

    [Fact]
    public async Task Without_the_engines_a_file_is_still_added_and_found_by_BM25()
    {
        await using var sp = await TestServices.BuildAsync();
        var nb = await sp.GetRequiredService<NotebookRepository>().CreateAsync("N");
        // There are thirty paragraphs of over 300 characters each, and only paragraph 17 mentions
        // ribosomes. The text is long enough that the contents must split into more than one
        // entry.
        var text = string.Join("\n\n", Enumerable.Range(0, 30).Select(i =>
            $"Paragraph {i} is about {(i == 17 ? "ribosomes" : "cells")}. " + string.Concat(Enumerable.Repeat("It goes on for a while. ", 12))));
        var steps = new Steps();

        await sp.GetRequiredService<IngestionService>().AddFileAsync(nb.Id, "plain.txt", Encoding.UTF8.GetBytes(text), steps);

        // The same four statuses are reported even though no embeddings are computed.
        Assert.Equal(Statuses, steps);
        var file = await sp.GetRequiredService<LearningUtilsDbContext>().Files.Include(f => f.Chunks).SingleAsync();
        var chunks = file.Chunks.OrderBy(c => c.Position).ToList();
        Assert.All(chunks, c => Assert.Null(c.Embedding));
        Assert.True(file.TableOfContents.Count > 1);
        // With no engines configured, the contents are split evenly and carry no summaries.
        Assert.All(file.TableOfContents, e => Assert.True(e.Origin == TocOrigin.EvenSplit && e.Summary is null));
        // Scores are indexed like chunks, so the highest-scoring index must point at the chunk
        // holding paragraph 17.
        var scores = new BM25Scorer(chunks.Select(c => Tokenizer.Tokenize(c.Text)).ToList()).ScoreAll(["ribosomes"]);
        Assert.Contains("ribosomes", chunks[Array.IndexOf(scores, scores.Max())].Text);
    }

    [Fact]
    public async Task A_page_built_by_scripts_is_read_from_the_renderer_when_one_is_available()
    {
        // Site serves a page whose body is only an empty div and a script.
        using var site = new Site("<html><head><title>Loading</title></head><body><div id=app></div><script>render()</script></body></html>");
        var rendered = "<html><head><title>Rendered app</title></head><body><main><h1>Topic</h1><p>Text the script wrote.</p></main></body></html>";

        // The fetcher is expected to take its title and text from the available renderer's HTML,
        // not from the page Site serves.
        var (title, text) = await new WebContentFetcher(new HttpClient(), new Renderer(rendered)).FetchAsync(site.Url);

        Assert.Equal(("Rendered app", "# Topic\n\nText the script wrote."), (title, text));
    }

    /// <summary>
    /// Collects each reported status in order and, being a list, compares directly with Statuses.
    /// Reporting straight into the list avoids Progress&lt;T&gt;, which posts through a
    /// synchronization context.
    /// </summary>
    private sealed class Steps : List<string>, IProgress<string>
    {
        public void Report(string value) => Add(value);
    }

    private sealed class Renderer(string html) : IJsPageFetcher
    {
        public bool IsAvailable => true;
        /// <summary>
        /// Returns the given HTML for any URL, reporting success and echoing back the requested
        /// URL.
        /// </summary>
        public Task<JsFetchResult> FetchAsync(string url, CancellationToken ct = default) => Task.FromResult(new JsFetchResult(true, html, url));
    }

    private static byte[] Docx(params string[] paragraphs)
    {
        using var ms = new MemoryStream();
        // The inner using closes the package so its parts are written to the stream before ToArray
        // reads it.
        using (var doc = WordprocessingDocument.Create(ms, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new W.Document(new W.Body(paragraphs.Select(p => new W.Paragraph(new W.Run(new W.Text(p))))));
        return ms.ToArray();
    }

    private static byte[] Pptx(params (string Title, string Body)[] slides)
    {
        using var ms = new MemoryStream();
        using (var doc = PresentationDocument.Create(ms, DocumentFormat.OpenXml.PresentationDocumentType.Presentation))
        {
            var part = doc.AddPresentationPart();
            part.Presentation = new P.Presentation(new P.SlideIdList());
            // Slide ids start at 256, the lowest value the PresentationML schema allows.
            uint id = 256;
            foreach (var (title, body) in slides)
            {
                var slide = part.AddNewPart<SlidePart>();
                slide.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(Shape(title, true), Shape(body, false))));
                // A slide is only part of the deck once SlideIdList references it by its
                // relationship id.
                part.Presentation.SlideIdList!.Append(new P.SlideId { Id = id++, RelationshipId = part.GetIdOfPart(slide) });
            }
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Only a title shape gets a Title placeholder, which marks the slide title apart from the body
    /// text.
    /// </summary>
    private static P.Shape Shape(string text, bool title) => new(
        new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = 2, Name = "s" }, new P.NonVisualShapeDrawingProperties(),
            title ? new P.ApplicationNonVisualDrawingProperties(new P.PlaceholderShape { Type = P.PlaceholderValues.Title }) : new P.ApplicationNonVisualDrawingProperties()),
        new P.ShapeProperties(),
        new P.TextBody(new D.BodyProperties(), new D.Paragraph(new D.Run(new D.Text(text)))));

    /// <summary>
    /// Places each text item at its point on an A4 page in 11-point Helvetica. PDF coordinates
    /// start at the bottom left, so a larger Y sits higher on the page.
    /// </summary>
    private static byte[] Pdf(params (double X, double Y, string Text)[] texts)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.A4);
        foreach (var (x, y, text) in texts) page.AddText(text, 11, new PdfPoint(x, y), font);
        return builder.Build();
    }
}
