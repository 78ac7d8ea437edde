/*
 * Checks TextChunker and TableReconstructor on hand-built input. For the chunker it covers packing
 * paragraphs by size, cutting at sentence ends or spaces, and naming sections after headings. For
 * the reconstructor it covers rebuilding lines, paragraphs, tables and columns from positioned
 * word boxes. Every word box comes from the Line helper, so each layout case is fixed by the x and
 * y coordinates chosen in its test.
 */
using LearningUtils.Core.Ingestion;
using LearningUtils.Core.Ingestion.Extractors;

namespace LearningUtils.Core.Tests;

/// <summary>The chunker's limits and section keys, and how a page's words become lines and tables.</summary>
public class IngestionRulesTests
{
    /// <summary>
    /// Repeated sentences are cut to length minus one characters and trimmed, then a period is
    /// added, giving at most length characters.
    /// </summary>
    private static string Paragraph(int n, int length) =>
        string.Concat(Enumerable.Range(0, 100).Select(i => $"Sentence {n}.{i} says something. "))[..(length - 1)].TrimEnd() + ".";

    [Fact]
    public void Chunks_pack_whole_paragraphs_up_to_the_limit()
    {
        // Three paragraphs of up to 500 characters: the first two fit in one chunk, and the third
        // starts the next.
        var p = Enumerable.Range(0, 3).Select(n => Paragraph(n, 500)).ToArray();
        var chunks = new TextChunker().Split(string.Join("\n\n", p));
        Assert.Equal([p[0] + "\n\n" + p[1], p[2]], chunks.Select(c => c.Text));
        Assert.Equal([0, 1], chunks.Select(c => c.Position));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void A_paragraph_longer_than_a_chunk_is_cut_at_sentence_ends_else_at_spaces(bool sentences)
    {
        // There are 960 words, and when sentences is true every twelfth word ends with a period so
        // that cuts can land on sentence ends.
        var words = Enumerable.Range(0, 960).Select(i => sentences && i % 12 == 11 ? $"word{i}." : $"word{i}").ToList();
        var chunks = new TextChunker().Split(string.Join(" ", words));
        Assert.True(chunks.Count > 1);
        Assert.All(chunks, c => Assert.True(c.Text.Length <= TextChunker.MaxChars));
        // Splitting every chunk on spaces gives back the input words in order, so each cut falls
        // on a space and no word is lost or split.
        Assert.Equal(words, chunks.SelectMany(c => c.Text.Split(' ')));
        if (sentences) Assert.All(chunks, c => Assert.EndsWith(".", c.Text));
    }

    [Fact]
    public void Headings_start_chunks_and_name_their_sections()
    {
        var chunks = new TextChunker().Split("Preface.\n# Introduction\nIntro text.\n\n## Methods\nMethod text.\nSlide 3: Results\n- a bullet");
        // Text before the first heading has no section, while Markdown headings and a Slide N:
        // line each open a new section.
        Assert.Equal([null, "Introduction", "Methods", "Slide 3: Results"], chunks.Select(c => c.SectionKey));
        // The heading line stays at the start of its chunk's text.
        Assert.Equal("## Methods\nMethod text.", chunks[2].Text);
    }

    /// <summary>The words of a phrase on one line: 5 units a character, 3 between words, 10 high.</summary>
    private static IEnumerable<WordBox> Line(double y, double x, string text)
    {
        foreach (var word in text.Split(' '))
        {
            yield return new WordBox(word, x, x + word.Length * 5, y, 10);
            x += word.Length * 5 + 3;
        }
    }

    [Fact]
    public void Words_come_out_in_reading_order_with_paragraph_breaks()
    {
        // The lines are fed out of order. Lines at y 86, 100 and 114 are 14 apart and read as one
        // paragraph, while the 36-unit jump to 150 starts a new one.
        var words = Line(114, 50, "the third line").Concat(Line(100, 50, "second line"))
            .Concat(Line(86, 50, "First line")).Concat(Line(150, 50, "New paragraph")).ToList();
        Assert.Equal("First line\nsecond line\nthe third line\n\nNew paragraph", TableReconstructor.Reconstruct(words));
    }

    [Fact]
    public void Aligned_cells_become_a_Markdown_table_between_the_text()
    {
        // The numbers are right-aligned, so their left edges differ; the second row has no loss.
        var words = Line(80, 50, "Results of the run").Concat(Line(100, 50, "Model")).Concat(Line(100, 150, "Accuracy"))
            .Concat(Line(100, 250, "Loss")).Concat(Line(114, 50, "Small net")).Concat(Line(114, 165, "91.5"))
            .Concat(Line(114, 250, "0.3")).Concat(Line(128, 50, "Large")).Concat(Line(128, 160, "97.25"))
            .Concat(Line(160, 50, "Done.")).ToList();
        // The header row sets three columns, so the row that lacks a loss gets an empty cell, and
        // blank lines separate the table from the text around it.
        Assert.Equal("Results of the run\n\n| Model | Accuracy | Loss |\n| --- | --- | --- |\n| Small net | 91.5 | 0.3 |\n| Large | 97.25 |  |\n\nDone.",
            TableReconstructor.Reconstruct(words));
    }

    [Fact]
    public void Columns_of_running_text_are_read_one_after_the_other_and_bullets_stay_lines()
    {
        var columns = Line(100, 50, "left column starts with a long line of prose").Concat(Line(100, 320, "right column goes on with more words here"))
            .Concat(Line(114, 50, "and then continues with another long line")).Concat(Line(114, 320, "and ends with yet another line of text"));
        // Two blocks of prose starting at x 50 and x 320 are read column by column, not line by
        // line across both.
        Assert.Equal("left column starts with a long line of prose\nand then continues with another long line\n\n" +
            "right column goes on with more words here\nand ends with yet another line of text", TableReconstructor.Reconstruct(columns.ToList()));

        var bullets = Line(100, 50, "•").Concat(Line(100, 70, "Apples")).Concat(Line(114, 50, "2.")).Concat(Line(114, 70, "Pears"));
        // A bullet or list number followed by its text stays on one line instead of forming a
        // two-column table.
        Assert.Equal("• Apples\n2. Pears", TableReconstructor.Reconstruct(bullets.ToList()));
    }
}
