/*
 * Tests how notebook text becomes saved artifacts, how quiz attempts are tallied, how text is
 * transformed piece by piece, and how model replies are parsed into mind maps, infographics and
 * quizzes. The integration tests build services with an engine, seed a notebook through
 * SessionWithTextAsync, drive ArtifactJobRunner or TransformationService, and read the results
 * back through NotebookRepository. Services built with BuildAsync alone fail with "not ready" at
 * the model, so the failure test uses them to check error order and that nothing is saved. The
 * parser tests feed hand-written replies that wrap the payload in chatter and code fences and mix
 * valid items with invalid ones.
 */
using LearningUtils.Core.AI;
using LearningUtils.Core.Artifacts;
using LearningUtils.Core.Models;
using LearningUtils.Core.Persistence;
using Microsoft.Extensions.DependencyInjection;

namespace LearningUtils.Core.Tests;

public class ArtifactsTests
{
    /// <summary>
    /// Three paragraphs, each under 150 characters, separated by blank lines. The transformation
    /// test sets a 150-character limit, and its progress steps of one third show that the text
    /// splits into three pieces at this size.
    /// </summary>
    private const string Text =
        "Photosynthesis turns sunlight, water and carbon dioxide into glucose and oxygen. It takes place in the chloroplasts of plant cells.\n\n"
        + "The light reactions split water and store energy in ATP. The Calvin cycle then fixes carbon dioxide into sugar.\n\n"
        + "About 70 percent of the oxygen in the air comes from marine algae. Forests supply most of the remaining 30 percent.";

    /// <summary>
    /// Returns the id of the notebook's only session. Single() throws unless CreateAsync gave the
    /// new notebook exactly one session.
    /// </summary>
    private static async Task<Guid> SessionWithTextAsync(IServiceProvider sp, string text)
    {
        var nb = await sp.GetRequiredService<NotebookRepository>().CreateAsync("Biology");
        var db = sp.GetRequiredService<LearningUtilsDbContext>();
        // The file goes straight into the context with only ExtractedText set and no chunks.
        // Generation therefore works from this raw text, and whitespace-only text counts as no
        // source text.
        db.Files.Add(new NotebookFile { NotebookId = nb.Id, OriginalName = "notes.txt", ExtractedText = text });
        await db.SaveChangesAsync();
        return nb.Sessions.Single().Id;
    }

    [Fact]
    public async Task Every_kind_is_generated_saved_listed_for_the_notebook_and_parses_back()
    {
        // Built without embeddings, so generation here does not depend on vector search.
        await using var sp = await TestServices.BuildWithEngineAsync(embeddings: false);
        var sessionId = await SessionWithTextAsync(sp, Text);
        var statuses = new List<string>();
        // One options object is passed to every kind. The quiz and summary settings ride along
        // unchanged when a mind map or infographic is generated.
        var options = new ArtifactOptions { QuestionCount = 3, QuizDifficulty = QuizDifficulty.Hard, SummaryStyle = SummaryStyle.BulletPoints, SummaryInstructions = "Mention oxygen." };
        foreach (var kind in new[] { ArtifactKinds.Mindmap, ArtifactKinds.Infographic, ArtifactKinds.Quiz, ArtifactKinds.Summary })
        {
            // statuses.Add collects the status text of every run into one list, in order.
            var a = await sp.GetRequiredService<ArtifactJobRunner>().RunAsync(sessionId, kind, options, statuses.Add);
            Assert.False(string.IsNullOrWhiteSpace(a.Name));
            Assert.Equal(sessionId, a.SessionId);
        }
        // Summary runs last, so only the final three statuses are its own. Earlier kinds may add
        // other lines before these.
        Assert.Equal(["Extracting key points…", "Consolidating key points…", "Writing the summary…"], statuses.TakeLast(3));

        var repo = sp.GetRequiredService<NotebookRepository>();
        // Artifacts are looked up by the session's notebook. ToDictionary throws on a repeated
        // Kind, so this also checks that each run saved exactly one artifact.
        var saved = (await repo.GetArtifactsForNotebookAsync(await repo.GetNotebookIdForSessionAsync(sessionId))).ToDictionary(a => a.Kind);
        Assert.Equal(4, saved.Count);
        Assert.NotEmpty(MindmapNode.Parse(saved[ArtifactKinds.Mindmap].Content).Children);
        Assert.NotEmpty(InfographicData.Parse(saved[ArtifactKinds.Infographic].Content).Sections);
        // The quiz's stored Name must match the Title inside its own JSON content.
        Assert.Equal(saved[ArtifactKinds.Quiz].Name, Quiz.Parse(saved[ArtifactKinds.Quiz].Content).Title);
        // BulletPoints style must produce at least one line that starts with "- " after a newline.
        Assert.Contains("\n- ", saved[ArtifactKinds.Summary].Content);
    }

    [Fact]
    public async Task Quiz_attempts_are_counted_and_the_best_score_kept()
    {
        // No engine is needed, because recording attempts never calls a model.
        await using var sp = await TestServices.BuildAsync();
        var nb = await sp.GetRequiredService<NotebookRepository>().CreateAsync("N");
        // The content "{}" is never parsed, so attempt tracking does not depend on a valid quiz
        // body.
        var quiz = new Artifact { NotebookId = nb.Id, Kind = ArtifactKinds.Quiz, Name = "Q", Content = "{}" };
        await sp.GetRequiredService<NotebookRepository>().SaveArtifactAsync(quiz);
        // Scores of 60, 90 and 75 give 3 attempts and a best of 90. The later, lower 75 must not
        // replace the best score.
        foreach (var score in new[] { 60.0, 90, 75 })
            await sp.GetRequiredService<ArtifactJobRunner>().RecordQuizAttemptAsync(quiz.Id, score);
        var saved = await sp.GetRequiredService<NotebookRepository>().GetArtifactAsync(quiz.Id);
        Assert.Equal((3, 90.0), (saved!.Attempts, saved.BestScorePct));
    }

    [Fact]
    public async Task Text_is_translated_rewritten_and_reformatted_piece_by_piece_with_progress()
    {
        // A 150-character limit forces Text into three pieces.
        await using var sp = await TestServices.BuildWithEngineAsync(embeddings: false, s => s.Llama.MaxChunkCharacters = 150);
        var ai = sp.GetRequiredService<TransformationService>();
        var progress = new List<double>();
        // The stand-in returns a translation as it came, so the pieces must come back whole and in order.
        Assert.Equal(Text, await ai.TranslateAsync(Text, "German", progress.Add));
        // One report before any work, then one after each piece: 0, 1/3, 2/3, 1.
        Assert.Equal([0, 1 / 3.0, 2 / 3.0, 1], progress);

        Assert.False(string.IsNullOrWhiteSpace(await ai.RewriteAsync(Text, "English")));
        Assert.False(string.IsNullOrWhiteSpace(await ai.RewriteAsync(Text, "English", style: "for children")));
        progress.Clear();
        // With these options the run reports five progress values, from 0 to 1 in quarters.
        var reformatted = await ai.ReformatAsync(Text, "English", ["bullets"], addHeadings: true, boldKeyTerms: true, addToc: true, onProgress: progress.Add);
        // The table-of-contents option must put a bulleted, bracketed entry on the very first
        // line.
        Assert.StartsWith("- [", reformatted);
        Assert.Equal([0, 0.25, 0.5, 0.75, 1], progress);
    }

    [Fact]
    public async Task A_notebook_without_text_or_a_model_that_is_not_ready_fails_clearly_and_saves_nothing()
    {
        // Without an engine the model can never be ready.
        await using var sp = await TestServices.BuildAsync();
        var runner = sp.GetRequiredService<ArtifactJobRunner>();
        // Whitespace-only text fails with "no source text" even though the model is also not
        // ready, so the text check runs before the readiness check.
        var empty = await SessionWithTextAsync(sp, "  ");
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => runner.RunAsync(empty, ArtifactKinds.Quiz, new ArtifactOptions()));
        Assert.Contains("no source text", ex.Message);

        var withText = await SessionWithTextAsync(sp, Text);
        ex = await Assert.ThrowsAsync<InvalidOperationException>(() => runner.RunAsync(withText, ArtifactKinds.Mindmap, new ArtifactOptions()));
        Assert.Contains("not ready", ex.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => sp.GetRequiredService<TransformationService>().TranslateAsync(Text, "French"));
        // Neither failure may leave a half-made artifact row behind.
        Assert.Empty(sp.GetRequiredService<LearningUtilsDbContext>().Artifacts);
    }

    [Fact]
    public void A_mind_map_takes_its_depth_from_two_space_indents_and_colours_each_top_branch()
    {
        // Parse trace: the chatter and fence lines are skipped, and "- stray bullet" before the
        // heading is dropped. "# Plants" becomes the root at depth 0. Two spaces give one level,
        // so "  - Sunlight" is depth 2. Six spaces would mean depth 4 but are capped one below
        // Sunlight at 3. Three spaces round down to one level, so Water is depth 2. The bare "-"
        // is dropped, and the CRLF line endings are accepted.
        var root = MindmapNode.Parse(
            "Here is the map:\r\n```markdown\r\n- stray bullet\r\n# Plants\r\n- Inputs\r\n  - Sunlight\r\n      - Too deep\r\n   - Water\r\n"
            + "    - Rain\r\n- Outputs\r\n  - Oxygen\r\n-\r\n```");
        Assert.Equal(("Plants", 0), (root.Text, root.Depth));
        Assert.Equal(["Inputs", "Outputs"], root.Children.Select(c => c.Text));
        var inputs = root.Children[0];
        Assert.Equal(["Sunlight", "Water"], inputs.Children.Select(c => c.Text));
        Assert.Equal(("Too deep", 3), (inputs.Children[0].Children.Single().Text, inputs.Children[0].Children.Single().Depth));
        Assert.Equal(("Rain", 3), (inputs.Children[1].Children.Single().Text, inputs.Children[1].Children.Single().Depth));
        // Each top branch gets its own colour index, and every node below it inherits that index:
        // Inputs and Rain get 0, Outputs and Oxygen get 1.
        Assert.Equal([0, 0, 1, 1], new[] { inputs, inputs.Children[1].Children[0], root.Children[1], root.Children[1].Children[0] }.Select(n => n.ColorIndex));

        // CollapseAll leaves the root open, so its two branches stay visible, but collapses every
        // node below it. ExpandAll reopens them.
        root.CollapseAll();
        Assert.Equal(2, root.VisibleChildren.Count());
        Assert.Empty(inputs.VisibleChildren);
        Assert.True(inputs.Children[0].IsCollapsed);
        root.ExpandAll();
        Assert.Single(inputs.Children[0].VisibleChildren);
    }

    [Fact]
    public void An_infographic_reads_its_items_by_section_type_and_its_charts()
    {
        // A fenced JSON payload with one section of each type. The typed item lists are read
        // according to each section's "type".
        var data = InfographicData.Parse("""
            ```json
            { "title": "Photosynthesis", "sections": [
              { "type": "hero", "title": "Light to sugar", "badge": "Biology" },
              { "type": "stats", "items": [ { "value": "70%", "label": "Oxygen from algae" } ] },
              { "type": "keypoints", "items": [ { "icon": "leaf", "title": "Chloroplasts", "body": "Where it happens" } ] },
              { "type": "timeline", "items": [ { "title": "Light reactions", "body": "Split water" } ] },
              { "type": "flashcards", "items": [ { "question": "Output?", "answer": "Glucose" } ] },
              { "type": "comparison", "columnLabels": ["Stage", "Input"], "rows": [ { "attribute": "Calvin", "values": ["CO2"] } ] },
              { "type": "chart", "chartType": "pie", "xAxisLabel": "Source", "series": [ { "name": "Oxygen", "points": [ { "x": "Algae", "y": 70 }, { "x": "Forests", "y": 30 } ] } ] }
            ] }
            ```
            """);
        var s = data.Sections;
        Assert.Equal(("Photosynthesis", 7), (data.Title, s.Count));
        Assert.Equal(("70%", "Oxygen from algae"), (s[1].StatItems.Single().Value, s[1].StatItems.Single().Label));
        Assert.Equal("leaf", s[2].KeyPointItems.Single().Icon);
        // A timeline item with no date reads as an empty string, not null.
        Assert.Equal(("", "Light reactions"), (s[3].TimelineItems.Single().Date, s[3].TimelineItems.Single().Title));
        Assert.Equal("Glucose", s[4].FlashcardItems.Single().Answer);
        // Asking for item kinds that do not match a section's type yields an empty list rather
        // than an exception.
        Assert.Empty(s[0].StatItems);
        Assert.Empty(s[5].StepItems);
        Assert.Equal(["CO2"], s[5].Rows!.Single().Values!);
        // An absent axis label stays null, and chart y values come back as doubles.
        Assert.Equal(("pie", "Source", null), (s[6].ChartType, s[6].XAxisLabel, s[6].YAxisLabel));
        Assert.Equal([("Algae", 70.0), ("Forests", 30.0)], s[6].Series!.Single().Points.Select(p => (p.X, p.Y)));
    }

    [Fact]
    public void A_quiz_keeps_only_the_questions_that_can_be_scored()
    {
        // Only the first question survives. A question needs a non-blank prompt and at least two
        // options, and its correctIndex must lie in [0, option count). The others fail on index 2
        // of 2, index -1, a single option, a blank prompt and missing options. The leading "Sure!"
        // before the fence is ignored.
        var quiz = Quiz.Parse("""
            Sure! ```json
            { "title": "Plants", "questions": [
              { "prompt": "Where?", "options": ["Chloroplast", "Nucleus", "Wall", "Root"], "correctIndex": 0, "explanation": "Stated." },
              { "prompt": "Out of range", "options": ["A", "B"], "correctIndex": 2 },
              { "prompt": "Negative", "options": ["A", "B"], "correctIndex": -1 },
              { "prompt": "One option", "options": ["A"], "correctIndex": 0 },
              { "prompt": " ", "options": ["A", "B"], "correctIndex": 1 },
              { "prompt": "No options", "correctIndex": 0 }
            ] }
            ```
            """);
        Assert.Equal(("Plants", "Where?", 0), (quiz.Title, quiz.Questions.Single().Prompt, quiz.Questions.Single().CorrectIndex));
    }

    /// <summary>
    /// Rejected cases: a mind map with no "#" root, truncated infographic JSON, an infographic with
    /// no sections, a stat value given as a number instead of a string, a quiz whose only question
    /// has one option, and a quiz reply with no JSON at all.
    /// </summary>
    [Theory]
    [InlineData(ArtifactKinds.Mindmap, "- Inputs\n  - Sunlight")]
    [InlineData(ArtifactKinds.Infographic, "{ \"title\": \"T\", \"sections\": [ { \"type\": \"hero\", } ")]
    [InlineData(ArtifactKinds.Infographic, "{ \"title\": \"T\", \"sections\": [] }")]
    [InlineData(ArtifactKinds.Infographic, "{ \"sections\": [ { \"type\": \"stats\", \"items\": [ { \"value\": 70, \"label\": \"x\" } ] } ] }")]
    [InlineData(ArtifactKinds.Quiz, "{ \"title\": \"T\", \"questions\": [ { \"prompt\": \"Q\", \"options\": [\"A\"], \"correctIndex\": 0 } ] }")]
    [InlineData(ArtifactKinds.Quiz, "Here is your quiz: 1. What is ...")]
    public void Output_that_does_not_parse_is_rejected_with_a_message(string kind, string output)
    {
        // Picks the parser for the kind. Every other kind falls through to Quiz.Parse.
        Action parse = kind switch
        {
            ArtifactKinds.Mindmap => () => MindmapNode.Parse(output),
            ArtifactKinds.Infographic => () => InfographicData.Parse(output),
            _ => () => Quiz.Parse(output),
        };
        // Each rejection must be a FormatException that carries a non-blank message.
        Assert.False(string.IsNullOrWhiteSpace(Assert.Throws<FormatException>(parse).Message));
    }
}
