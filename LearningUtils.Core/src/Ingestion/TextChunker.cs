using System.Text;
using System.Text.RegularExpressions;
using LearningUtils.Core.Models;

namespace LearningUtils.Core.Ingestion;

/// <summary>
/// Cuts extracted text into retrieval chunks of at most <see cref="MaxChars"/> characters, at
/// paragraph ends where it can, else at sentence or line ends. A heading (a Markdown "#" line
/// or a "Slide N:" line) starts a new chunk and names the section of the chunks below it.
/// </summary>
public class TextChunker
{
    public const int MaxChars = 1200;

    private static readonly Regex Heading = new(@"^(#{1,6}\s+(?<t>\S.*)|(?<t>Slide \d+:.*))$");
    // Split points sit after the blank line or the whitespace, so the pieces join back unchanged.
    private static readonly Regex ParagraphEnd = new(@"(?<=\n[ \t]*\n)");
    private static readonly Regex SentenceEnd = new(@"(?<=[.!?…][""')\]]*\s+|\n)");

    public List<NotebookChunk> Split(string text)
    {
        var chunks = new List<NotebookChunk>();
        string? key = null;
        var section = new StringBuilder();
        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
        {
            var heading = Heading.Match(line.Trim());
            if (heading.Success)
            {
                AddSection(chunks, section.ToString(), key);
                section.Clear();
                key = heading.Groups["t"].Value.Trim();
            }
            section.Append(line).Append('\n');
        }
        AddSection(chunks, section.ToString(), key);
        return chunks;
    }

    private static void AddSection(List<NotebookChunk> chunks, string text, string? key)
    {
        var current = "";
        foreach (var piece in Pieces(text))
        {
            if (current.Length + piece.Length > MaxChars) Add();
            current += piece;
        }
        Add();

        void Add()
        {
            var t = current.Trim();
            if (t.Length > 0) chunks.Add(new NotebookChunk { Position = chunks.Count, Text = t, SectionKey = key });
            current = "";
        }
    }

    /// <summary>Paragraphs that fit a chunk; longer ones by sentence, and a sentence longer than a chunk at spaces.</summary>
    private static IEnumerable<string> Pieces(string text)
    {
        foreach (var paragraph in ParagraphEnd.Split(text))
        {
            if (paragraph.Length <= MaxChars)
            {
                yield return paragraph;
                continue;
            }
            foreach (var sentence in SentenceEnd.Split(paragraph))
            {
                for (var s = sentence; s.Length > 0;)
                {
                    var cut = s.Length <= MaxChars ? s.Length
                        : s.LastIndexOf(' ', MaxChars - 1) is > 0 and var space ? space + 1 : MaxChars;
                    yield return s[..cut];
                    s = s[cut..];
                }
            }
        }
    }
}
