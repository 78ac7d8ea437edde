/*
 * Pulls the text from each page's words, passes it through TableReconstructor, and joins the pages
 * in order. Pages with no words, or with no reconstructed text, are skipped. Before the page loop,
 * the whole document is classified once as a slide deck or not, using metadata first and page
 * geometry second. Decks are written slide by slide with a "Slide N:" heading and a title guessed
 * from font size and position. Other documents are written as page text separated by blank lines.
 * Word boxes are first flipped into top-down coordinates, and the title finding and table
 * rebuilding both depend on that.
 */
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace LearningUtils.Core.Ingestion.Extractors;

/// <summary>
/// Extracts text from <c>.pdf</c>, reconstructing tables on the fly. Pages
/// with no text layer are skipped.
/// </summary>
public sealed class PdfExtractor : ITextExtractor
{
    /// <summary>
    /// These are lowercase substrings, matched against the producer and creator strings joined
    /// together.
    /// </summary>
    private static readonly string[] SlideProducers =
    {
        "powerpoint", "keynote", "impress", "google slides", "canva", "prezi",
    };

    private const double Aspect4x3 = 4.0 / 3.0;
    private const double Aspect16x9 = 16.0 / 9.0;
    /// <summary>
    /// This is an absolute tolerance on the width/height ratio. For example, 1.30 counts as 4:3
    /// because it is within 0.033 of 1.333.
    /// </summary>
    private const double AspectTolerance = 0.05;

    private readonly IOcrEngine _ocr;

    public IReadOnlyCollection<string> Extensions { get; } = new[] { ".pdf" };

    public PdfExtractor(IOcrEngine ocr)
    {
        _ocr = ocr;
    }

    public Task<string> ExtractAsync(byte[] data, CancellationToken ct = default)
    {
        using var document = PdfDocument.Open(data);
        var pages = document.GetPages().ToList();
        // The classification is made once for the whole document and fixes the output format for
        // every page.
        var isSlideDeck = LooksLikeSlideDeck(
            document.Information?.Producer,
            document.Information?.Creator,
            pages.Select(p => (p.Width, p.Height)).ToList());

        var text = new StringBuilder();
        foreach (var page in pages)
        {
            ct.ThrowIfCancellationRequested();
            var words = page.GetWords()
                .Where(w => !string.IsNullOrWhiteSpace(w.Text))
                .Select(w => ToBox(w, page.Height))
                .ToList();
            if (words.Count == 0)
            {
                continue;
            }

            var pageText = TableReconstructor.Reconstruct(words);
            if (pageText.Length == 0)
            {
                continue;
            }

            if (isSlideDeck)
            {
                AppendSlidePage(text, page.Number, words, page.Height, pageText);
            }
            else
            {
                // The separator goes only between pages, so the result never starts with a blank
                // line.
                if (text.Length > 0)
                {
                    text.Append("\n\n");
                }
                text.Append(pageText);
            }
        }

        return Task.FromResult(text.ToString().Trim());
    }

    private static void AppendSlidePage(
        StringBuilder sb, int pageNumber, IReadOnlyList<WordBox> words, double pageHeight, string pageText)
    {
        // The title comes from word geometry, independently of pageText. It is stripped from the
        // body only where the leading lines match it exactly.
        var titleLines = SlideTitleLines(words, pageHeight);
        var title = string.Join(" ", titleLines).Trim();

        // A slide is written as "Slide 3: Title", then a newline, then the body, then a blank
        // line.
        sb.Append("Slide ").Append(pageNumber).Append(':');
        var bodyText = pageText;
        if (title.Length > 0)
        {
            sb.Append(' ').Append(title);
            bodyText = StripLeadingLines(pageText, titleLines);
        }

        sb.Append('\n');
        if (bodyText.Length > 0)
        {
            sb.Append(bodyText).Append('\n');
        }
        sb.Append('\n');
    }

    /// <summary>
    /// Detects slide-show PDFs (rendered from PowerPoint/Keynote/etc.) by
    /// producer/creator metadata, falling back to geometry: uniform page
    /// size, landscape orientation, and a common 4:3 or 16:9 aspect ratio.
    /// </summary>
    public static bool LooksLikeSlideDeck(
        string? producer, string? creator, IReadOnlyList<(double Width, double Height)> pages)
    {
        if (pages.Count == 0)
        {
            return false;
        }

        // Concatenating a null string yields an empty string, so missing metadata is harmless
        // here.
        var metadata = (producer + " " + creator).ToLowerInvariant();
        if (SlideProducers.Any(metadata.Contains))
        {
            return true;
        }

        return GeometryLooksLikeSlides(pages);
    }

    private static bool GeometryLooksLikeSlides(IReadOnlyList<(double Width, double Height)> pages)
    {
        // The first page is the reference. Every page must be within 2 units of it in both width
        // and height.
        var (width, height) = pages[0];
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        var landscape = 0;
        var aspects = new List<double>(pages.Count);
        foreach (var (w, h) in pages)
        {
            if (w <= 0 || h <= 0)
            {
                return false;
            }
            if (Math.Abs(w - width) > 2 || Math.Abs(h - height) > 2)
            {
                return false;
            }
            if (w > h)
            {
                landscape++;
            }
            aspects.Add(w / h);
        }

        // At least 80% of the pages must be landscape; for example, 8 of 10.
        if (landscape < pages.Count * 0.8)
        {
            return false;
        }

        aspects.Sort();
        // With an even count this takes the upper middle value; with four aspects it takes index
        // 2.
        var median = aspects[aspects.Count / 2];
        return Near(median, Aspect4x3) || Near(median, Aspect16x9);
    }

    private static bool Near(double value, double target) =>
        Math.Abs(value - target) <= AspectTolerance;

    /// <summary>
    /// The slide title is the text in the upper part of the page drawn in the
    /// largest font. Falls back to the first text row when nothing lies in
    /// the upper part.
    /// </summary>
    private static List<string> SlideTitleLines(IReadOnlyList<WordBox> words, double pageHeight)
    {
        if (words.Count == 0)
        {
            return new List<string>();
        }

        // The Math.Max floor keeps zero-height boxes from shrinking the tolerance to nothing. An
        // average height of 10 gives a band tolerance of 5.5.
        var avgHeight = words.Average(w => Math.Max(0.001, w.Height));
        var tolerance = Math.Max(0.001, avgHeight * 0.55);

        var sorted = words.OrderBy(w => w.YCenter).ThenBy(w => w.Left).ToList();
        var bands = new List<List<WordBox>>();
        List<WordBox>? band = null;
        double bandY = 0;
        foreach (var word in sorted)
        {
            // Each word is compared with the first word of its band, not with a running mean, so
            // slanted text can split into separate bands.
            if (band == null || Math.Abs(word.YCenter - bandY) > tolerance)
            {
                band = new List<WordBox>();
                bands.Add(band);
                bandY = word.YCenter;
            }
            band.Add(word);
        }

        // Because YCenter is measured from the top, this keeps bands in the upper 40% of the page.
        var cutoff = pageHeight * 0.4;
        var top = bands.Where(b => b.Average(w => w.YCenter) <= cutoff).ToList();
        if (top.Count == 0)
        {
            top = bands.Take(1).ToList();
        }

        // Bands at least 85% as tall as the tallest top band count as title lines. With a maximum
        // of 20, that means 17 or more.
        var maxH = top.Max(b => b.Average(w => w.Height));
        return top
            .Where(b => b.Average(w => w.Height) >= maxH * 0.85)
            .OrderBy(b => b.Average(w => w.YCenter))
            .Select(b => string.Join(" ", b.OrderBy(w => w.Left).Select(w => w.Text)).Trim())
            .Where(s => s.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Drops the leading lines of <paramref name="text"/> that equal the
    /// already-extracted title lines, so the title is emitted only once.
    /// </summary>
    private static string StripLeadingLines(string text, IReadOnlyList<string> titleLines)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var matched = 0;
        // Lines are compared in order from the start, and matching stops at the first mismatch.
        while (matched < lines.Length && matched < titleLines.Count &&
               lines[matched].Trim() == titleLines[matched].Trim())
        {
            matched++;
        }

        return string.Join("\n", lines.Skip(matched)).TrimStart('\n');
    }

    private static WordBox ToBox(Word word, double pageHeight)
    {
        // PdfPig rectangles are PDF user space (origin bottom-left, y up).
        // Convert to a top-down frame so the table reconstructor works the
        // way humans read the page.
        var rect = word.BoundingBox;
        // Min and Max make the box correct whichever way the rectangle's corners are ordered.
        var top = Math.Max(rect.Top, rect.Bottom);
        var bottom = Math.Min(rect.Top, rect.Bottom);
        var left = Math.Min(rect.Left, rect.Right);
        var right = Math.Max(rect.Left, rect.Right);
        // This flips the vertical axis. On a 792-unit-high page, a center at 700 becomes 92.
        var yCenter = pageHeight - (top + bottom) / 2;
        return new WordBox(word.Text, left, right, yCenter, top - bottom);
    }
}
