using System.Text.RegularExpressions;

namespace LearningUtils.Core.Ingestion.Extractors;

/// <summary>
/// Rebuilds a page's text from its positioned words: lines top to bottom, words left to right,
/// and runs of lines that break into aligned columns either as Markdown pipe tables or, when
/// the columns hold running text, one column after the other.
/// </summary>
public static class TableReconstructor
{
    /// <summary>A horizontal gap wider than this many word heights separates two cells of a line.</summary>
    private const double CellGap = 1.2;
    /// <summary>Columns whose cells average more words than this are running text, not a table.</summary>
    private const double MaxTableCellWords = 5;
    /// <summary>A bullet or list number ("•", "1.", "a)") opening a line stays with the text after it.</summary>
    private static readonly Regex ListMarker = new(@"^([^\p{L}\p{N}]+|\(?[\p{L}\p{N}]{1,3}[.)])$");

    private sealed record Cell(string Text, double Left, double Right);

    public static string Reconstruct(IReadOnlyList<WordBox> words)
    {
        if (words.Count == 0) return "";
        var height = Median(words.Select(w => Math.Max(0.001, w.Height)).ToList());
        var lines = Lines(words, height * 0.55);
        var cells = lines.Select(l => Cells(l, height * CellGap)).ToList();
        var ys = lines.Select(l => l.Average(w => w.YCenter)).ToList();
        // A line gap well above the page's usual one ends a paragraph.
        var gaps = ys.Zip(ys.Skip(1), (a, b) => b - a).ToList();
        var paragraphGap = gaps.Count > 0 ? Median(gaps) * 1.5 : 0;

        var blocks = new List<string>();
        var paragraph = new List<string>();
        void EndParagraph()
        {
            if (paragraph.Count > 0) blocks.Add(string.Join("\n", paragraph));
            paragraph.Clear();
        }

        for (var i = 0; i < lines.Count;)
        {
            var end = RunEnd(cells, i);
            if (end > i)
            {
                EndParagraph();
                blocks.Add(RenderRun(cells.GetRange(i, end - i)));
                i = end;
                continue;
            }
            if (i > 0 && ys[i] - ys[i - 1] > paragraphGap) EndParagraph();
            paragraph.Add(string.Join(" ", cells[i].Select(c => c.Text)));
            i++;
        }
        EndParagraph();
        return string.Join("\n\n", blocks).Trim();
    }

    /// <summary>
    /// End of the run of multi-cell lines starting at <paramref name="start"/>, or start itself
    /// when fewer than two lines break into cells. A single-cell line between two multi-cell
    /// lines stays in the run: a row with one filled cell, or a paragraph break in one column.
    /// </summary>
    private static int RunEnd(List<List<Cell>> cells, int start)
    {
        if (cells[start].Count < 2) return start;
        var end = start + 1;
        var multi = 1;
        while (end < cells.Count && (cells[end].Count > 1 || end + 1 < cells.Count && cells[end + 1].Count > 1))
        {
            if (cells[end].Count > 1) multi++;
            end++;
        }
        return multi >= 2 ? end : start;
    }

    private static string RenderRun(List<List<Cell>> rows)
    {
        // Columns are the x-ranges that cells overlap, so left- and right-aligned cells of one
        // column meet.
        var columns = new List<(double Left, double Right)>();
        foreach (var c in rows.SelectMany(r => r).OrderBy(c => c.Left))
        {
            if (columns.Count > 0 && c.Left <= columns[^1].Right)
                columns[^1] = (columns[^1].Left, Math.Max(columns[^1].Right, c.Right));
            else
                columns.Add((c.Left, c.Right));
        }
        if (columns.Count < 2) return string.Join("\n", rows.Select(r => string.Join(" ", r.Select(c => c.Text))));

        var grid = rows.Select(r =>
        {
            var row = new string?[columns.Count];
            foreach (var c in r)
            {
                var k = columns.FindIndex(col => c.Left <= col.Right);
                row[k] = row[k] is null ? c.Text : row[k] + " " + c.Text;
            }
            return row;
        }).ToList();

        if (rows.SelectMany(r => r).Average(c => c.Text.Split(' ').Length) > MaxTableCellWords)
            return string.Join("\n\n", Enumerable.Range(0, columns.Count)
                .Select(k => string.Join("\n", grid.Select(r => r[k]).OfType<string>())));

        var lines = grid.Select(r => "| " + string.Join(" | ", r.Select(t => (t ?? "").Replace('|', '/'))) + " |").ToList();
        // The first row is the header, as in the Word and PowerPoint readers.
        lines.Insert(1, "|" + string.Concat(Enumerable.Repeat(" --- |", columns.Count)));
        return string.Join("\n", lines);
    }

    /// <summary>Bands of words whose centres lie within the tolerance of the band's first word.</summary>
    private static List<List<WordBox>> Lines(IReadOnlyList<WordBox> words, double tolerance)
    {
        var lines = new List<List<WordBox>>();
        double bandY = 0;
        foreach (var w in words.OrderBy(w => w.YCenter).ThenBy(w => w.Left))
        {
            if (lines.Count == 0 || Math.Abs(w.YCenter - bandY) > tolerance)
            {
                lines.Add(new List<WordBox>());
                bandY = w.YCenter;
            }
            lines[^1].Add(w);
        }
        return lines.Select(l => l.OrderBy(w => w.Left).ToList()).ToList();
    }

    private static List<Cell> Cells(List<WordBox> line, double gap)
    {
        var cells = new List<Cell>();
        for (var i = 0; i < line.Count; i++)
        {
            var w = line[i];
            if (i == 0 || w.Left - line[i - 1].Right > gap && !(i == 1 && ListMarker.IsMatch(line[0].Text)))
                cells.Add(new Cell(w.Text, w.Left, w.Right));
            else
                cells[^1] = new Cell(cells[^1].Text + " " + w.Text, cells[^1].Left, w.Right);
        }
        return cells;
    }

    private static double Median(List<double> values)
    {
        values.Sort();
        return values[values.Count / 2];
    }
}
