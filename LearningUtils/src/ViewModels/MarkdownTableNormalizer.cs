using System.Text.RegularExpressions;

namespace LearningUtils.ViewModels;

/// <summary>
/// Repairs the pipe tables models write so Markdig's pipe-table parser accepts them: each table
/// gets blank lines around it and, when missing, a header separator row.
/// </summary>
public static class MarkdownTableNormalizer
{
    private static readonly Regex Separator = new(@"^\s*\|?\s*:?-+:?\s*(\|\s*:?-+:?\s*)*\|?\s*$", RegexOptions.Compiled);

    public static string Normalize(string markdown)
    {
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        var output = new List<string>(lines.Length + 4);
        var inFence = false;
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            if (line.TrimStart().StartsWith("```")) inFence = !inFence;
            if (inFence || !IsRow(line))
            {
                output.Add(line);
                continue;
            }
            var first = i == 0 || !IsTableLine(lines[i - 1]);
            if (first && output.Count > 0 && output[^1].Trim().Length > 0) output.Add("");
            output.Add(line);
            if (first && (i + 1 >= lines.Length || !Separator.IsMatch(lines[i + 1])))
            {
                var columns = line.Trim().Trim('|').Split('|').Length;
                output.Add("|" + string.Concat(Enumerable.Repeat(" --- |", columns)));
            }
            // A text line straight after the last row would be read as part of the table.
            if (i + 1 < lines.Length && lines[i + 1].Trim().Length > 0 && !IsTableLine(lines[i + 1])) output.Add("");
        }
        return string.Join("\n", output);
    }

    // A separator written without outer pipes ("--- | ---") still belongs to the table.
    private static bool IsTableLine(string line) => IsRow(line) || (line.Contains('|') && Separator.IsMatch(line));

    private static bool IsRow(string line)
    {
        var t = line.Trim();
        return t.StartsWith('|') && t.Count(c => c == '|') >= 2;
    }
}
