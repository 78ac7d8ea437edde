/*
 * Converts a .pptx byte array into plain text, one block per slide in presentation order.
 * ExtractAsync opens the package read-only and walks the slide ID list, handing each slide that
 * resolves to AppendSlide, which writes a "Slide N:" header with the title, then body shapes,
 * diagram text and speaker notes. ParagraphText is the common text reader behind titles, bodies,
 * tables, diagrams and notes, while RenderTable formats tables as pipe-delimited rows. All work
 * runs synchronously and the returned Task is already complete.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using System.Text;
using D = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace LearningUtils.Core.Ingestion.Extractors;

/// <summary>
/// Extracts text from PowerPoint .pptx decks. Python (python-pptx) equivalent:
/// kept close to its output.
///
/// Walks each slide's shape tree in document order:
///  - Title placeholder → first line: "Slide N: Title"
///  - Content placeholders → bullets indented 2 spaces per outline level (max 8)
///  - Tables → markdown pipes with a header separator
///  - Group shapes recursed; other elements are skipped.
///  - Diagram layers (SmartArt/Visio) pulled from the embedded diagram parts.
///  - Speaker notes appended as "Notes:" section (skips bare slide numbers).
/// </summary>
public sealed class PptxReader : ITextExtractor
{
    public IReadOnlyCollection<string> Extensions { get; } = new[] { ".pptx" };

    /// <summary>
    /// Cancellation is checked once per slide, not inside a slide.
    /// </summary>
    public Task<string> ExtractAsync(byte[] data, CancellationToken ct = default)
    {
        using var ms = new MemoryStream(data);
        using var doc = PresentationDocument.Open(ms, false);
        var sb = new StringBuilder();

        var presentationPart = doc.PresentationPart;
        var presentation = presentationPart?.Presentation;
        var slideIds = presentation?.SlideIdList?.Elements<SlideId>();
        // A package without a presentation part or slide list yields an empty string.
        if (presentationPart == null || slideIds == null)
            return Task.FromResult(string.Empty);

        // Counts only slides that resolve, so skipped IDs leave no gap in numbering.
        var n = 1;
        foreach (var slideId in slideIds)
        {
            ct.ThrowIfCancellationRequested();

            var relId = slideId.RelationshipId?.Value;
            if (relId == null) continue;

            // An ID pointing at a part that is not a slide is skipped like a missing one.
            var slidePart = presentationPart.GetPartById(relId) as SlidePart;
            var slide = slidePart?.Slide;
            if (slidePart == null || slide == null) continue;

            AppendSlide(sb, slidePart, slide, n);
            n++;
        }

        // Trim drops the blank separator line after the last slide.
        return Task.FromResult(sb.ToString().Trim());
    }

    // ---------------------------------------------------------------- slides

    private static void AppendSlide(StringBuilder sb, SlidePart slidePart, Slide slide, int n)
    {
        var tree = slide.CommonSlideData?.ShapeTree;

        // Title: explicit Title/CenteredTitle placeholder
        Shape? titleShape = tree?.Descendants<Shape>().FirstOrDefault(IsTitle);
        // A multi-paragraph title is joined with spaces onto the header line.
        var title = titleShape == null ? "" : ShapeText(titleShape, " ");
        title = title.Replace('\n', ' ').Trim();

        sb.Append("Slide ").Append(n).Append(':');
        if (title.Length > 0) sb.Append(' ').Append(title);
        sb.Append('\n');

        // The title shape is passed along so it is not repeated as a bullet.
        if (tree != null)
            AppendShapes(sb, tree, titleShape);

        // Diagram layers (SmartArt, Visio, etc.) — separate parts with their own XML tree.
        AppendDiagrams(sb, slidePart);

        AppendNotes(sb, slidePart);
        // Blank line separates consecutive slides.
        sb.Append('\n');
    }

    /// <summary>
    /// Walks direct children in document order, recursing into groups; only the first table inside
    /// each graphic frame is rendered, and other element kinds are ignored.
    /// </summary>
    private static void AppendShapes(StringBuilder sb, OpenXmlElement container, Shape? skip)
    {
        foreach (var child in container.Elements())
        {
            switch (child)
            {
                case Shape shape:
                    // The title is matched by reference because it is the same element instance
                    // taken from this tree; continue here moves to the next child.
                    if (ReferenceEquals(shape, skip)) continue;
                    AppendTextBody(sb, shape);
                    break;

                case GraphicFrame gf:
                    var table = gf.Descendants<D.Table>().FirstOrDefault();
                    if (table != null)
                        sb.Append('\n').Append(RenderTable(table)).Append('\n');
                    break;

                case GroupShape gs:
                    AppendShapes(sb, gs, skip);
                    break;
            }
        }
    }

    private static void AppendTextBody(StringBuilder sb, Shape shape)
    {
        var txBody = shape.TextBody;
        if (txBody == null) return;

        // A shape without a placeholder gives null here, so it is treated as a normal body shape.
        var subtitle = PlaceholderType(shape) == PlaceholderValues.SubTitle;

        foreach (var p in txBody.Elements<D.Paragraph>())
        {
            var txt = ParagraphText(p);
            if (txt.Length == 0) continue;

            // Subtitle paragraphs are written as plain lines without a bullet.
            if (subtitle)
            {
                sb.Append(txt).Append('\n');
                continue;
            }

            var level = p.ParagraphProperties?.Level?.Value ?? 0;
            // Level 2 gives "    - text"; anything above 8 is indented as 8, i.e. 16 spaces.
            level = Math.Clamp(level, 0, 8);

            sb.Append(new string(' ', level * 2))
              .Append("- ")
              .Append(txt)
              .Append('\n');
        }
    }

    /// <summary>
    /// Diagram text is written as flat bullets with no levels; exceptions are swallowed so the rest
    /// of the slide is still emitted.
    /// </summary>
    private static void AppendDiagrams(StringBuilder sb, SlidePart slidePart)
    {
        try
        {
            foreach (var dataPart in slidePart.GetPartsOfType<DiagramDataPart>())
            {
                var root = dataPart.RootElement;
                if (root == null) continue;

                foreach (var p in root.Descendants<D.Paragraph>())
                {
                    var txt = ParagraphText(p);
                    if (txt.Length > 0)
                        sb.Append("- ").Append(txt).Append('\n');
                }
            }
        }
        catch { /* ignore malformed diagram parts */ }
    }

    private static void AppendNotes(StringBuilder sb, SlidePart slidePart)
    {
        try
        {
            var notesSlide = slidePart.NotesSlidePart?.NotesSlide;
            if (notesSlide == null) return;

            // Lines are collected first so the "Notes:" header appears only if some line survives
            // the filters.
            var lines = new List<string>();
            foreach (var p in notesSlide.Descendants<D.Paragraph>())
            {
                var txt = ParagraphText(p);
                if (txt.Length == 0) continue;
                // Mirror `not _.strip().isdigit()`: skip slide-number placeholders
                if (txt.All(char.IsDigit)) continue;
                lines.Add(txt);
            }

            if (lines.Count > 0)
            {
                sb.Append("\nNotes:\n");
                foreach (var line in lines)
                    sb.Append(line).Append('\n');
            }
        }
        catch { /* ignore malformed notes parts */ }
    }

    // ------------------------------------------------------------- text bits

    private static string ParagraphText(D.Paragraph p)
    {
        // Text runs are concatenated and line breaks become spaces; the final Trim turns
        // whitespace-only paragraphs into "", which every caller then skips.
        var sb = new StringBuilder();
        foreach (var node in p.Descendants())
        {
            if (node is D.Text t)
                sb.Append(t.Text);
            else if (node is D.Break)
                sb.Append(' ');
        }
        return sb.ToString().Trim();
    }

    private static string ShapeText(Shape shape, string separator)
    {
        var txBody = shape.TextBody;
        if (txBody == null) return "";

        // Empty paragraphs are dropped so the separator never doubles up.
        var parts = txBody.Elements<D.Paragraph>()
            .Select(ParagraphText)
            .Where(s => s.Length > 0);

        return string.Join(separator, parts);
    }

    // ----------------------------------------------------------- placeholder

    private static PlaceholderValues? PlaceholderType(Shape shape)
        => shape.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape?.Type?.Value;

    private static bool IsTitle(Shape shape)
    {
        var ph = PlaceholderType(shape);
        // Only these two placeholder types count as a title; a subtitle is handled in
        // AppendTextBody.
        return ph == PlaceholderValues.Title || ph == PlaceholderValues.CenteredTitle;
    }

    // ---------------------------------------------------------------- tables

    private static string RenderTable(D.Table table)
    {
        // The first row is treated as the header, whatever the table's own header settings.
        var rows = table.Elements<D.TableRow>().ToList();
        if (rows.Count == 0) return "";

        var sb = new StringBuilder();
        for (var r = 0; r < rows.Count; r++)
        {
            // Pipes inside cell text become '/' so they cannot split a column.
            var cells = rows[r].Elements<D.TableCell>()
                .Select(c => string.Join(" ", c.Descendants<D.Paragraph>().Select(ParagraphText))
                    .Replace('\n', ' ')
                    .Replace('|', '/')
                    .Trim())
                .ToList();

            sb.Append("| ").Append(string.Join(" | ", cells)).Append(" |\n");

            // Separator has one "---" per header cell: cells ["A", "B"] give "| A | B |" then "|
            // --- | --- |"; later rows are written with their own cell counts.
            if (r == 0)
                sb.Append("| ").Append(string.Join(" | ", cells.Select(_ => "---"))).Append(" |\n");
        }

        return sb.ToString();
    }
}
