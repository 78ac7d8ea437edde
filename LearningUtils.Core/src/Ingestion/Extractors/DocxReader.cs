using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace LearningUtils.Core.Ingestion.Extractors;

/// <summary>
/// Reads <c>.docx</c> with the OpenXML SDK. Paragraphs come out as plain
/// lines; tables are rendered as markdown with the first row acting as the
/// header, so their column structure survives explicitly.
/// </summary>
public sealed class DocxReader : ITextExtractor
{
    public IReadOnlyCollection<string> Extensions { get; } = new[] { ".docx" };

    public Task<string> ExtractAsync(byte[] data, CancellationToken ct = default)
    {
        using var stream = new MemoryStream(data);
        using var document = WordprocessingDocument.Open(stream, false);

        var text = new StringBuilder();
        // A package without a main part or body yields an empty string rather than failing.
        var body = document.MainDocumentPart?.Document?.Body;
        if (body != null)
        {
            // Document body order keeps paragraphs and tables in place.
            foreach (var element in body.ChildElements)
            {
                ct.ThrowIfCancellationRequested();
                switch (element)
                {
                    case Paragraph paragraph:
                        var paragraphText = paragraph.InnerText;
                        // Blank paragraphs are dropped so empty spacing lines do not pile up as
                        // runs of blank lines.
                        if (string.IsNullOrWhiteSpace(paragraphText))
                        {
                            continue;
                        }
                        text.Append(paragraphText).Append("\n\n");
                        break;
                    case Table table:
                        // The table already ends each row with a newline; the extra one leaves a
                        // blank line after it.
                        text.Append(RenderTable(table)).Append('\n');
                        break;
                }
            }
        }

        // Trim removes the trailing separator left after the last paragraph or table.
        return Task.FromResult(text.ToString().Trim());
    }

    private static string RenderTable(Table table)
    {
        var rows = table.Elements<TableRow>().ToList();
        if (rows.Count == 0)
        {
            return "";
        }

        var sb = new StringBuilder();
        for (var r = 0; r < rows.Count; r++)
        {
            var cells = rows[r]
                .Elements<TableCell>()
                .Select(c => c.InnerText.Replace('\n', ' ').Replace('|', '/').Trim())
                .ToList();
            sb.Append("| ").Append(string.Join(" | ", cells)).Append(" |\n");
            // The separator has as many columns as the first row; later rows with a different cell
            // count are not padded.
            if (r == 0)
            {
                // Markdown header separator after the first row.
                sb.Append("| ").Append(string.Join(" | ", cells.Select(_ => "---"))).Append(" |\n");
            }
        }

        return sb.ToString();
    }
}
