/*
 * Builds the quiz-generation instruction: a JSON schema, the question count, a difficulty clause
 * chosen by DifficultyClause, and the output language.
 */
using LearningUtils.Core.Models;

namespace LearningUtils.Core.Prompts;

/// <summary>Quiz generation instruction (strict JSON Quiz/Question schema).</summary>
public static class QuizPrompts
{
    /// <summary>
    /// The $$ raw literal leaves single braces as literal JSON text, so only the {{...}} holes are
    /// filled in. Indentation is stripped up to the closing quotes. The count is inserted as given
    /// with no range check, so a count of 3 reads "EXACTLY 3 questions."
    /// </summary>
    public static string Instruction(string language, int count, QuizDifficulty difficulty) =>
        $$"""
        You create a multiple-choice quiz as STRICT JSON:
        { "title": "1–6 words", "questions": [ { "prompt": "≤200 chars", "options": ["A","B","C","D"], "correctIndex": 0, "explanation": "1–2 sentences" } ] }
        Rules:
        - EXACTLY {{count}} questions.
        - EXACTLY 4 options each, with EXACTLY one correct.
        - Plausible distractors; NO "all/none of the above"; NO double negatives; NO trick questions.
        - prompt <200 chars, each option <100 chars; title 1–6 words.
        - {{DifficultyClause(difficulty)}}
        - ALL text in {{language}}.
        - STRICT JSON: double quotes, escaped inner quotes, no trailing commas, no comments.
        Output ONLY the JSON object — no preamble, no code fences.
        """;

    /// <summary>
    /// Any difficulty value that isn't one of the three named members gets the same text as Medium.
    /// </summary>
    private static string DifficultyClause(QuizDifficulty d) => d switch
    {
        QuizDifficulty.Easy => "Easy: recall of stated facts; distractors clearly wrong.",
        QuizDifficulty.Medium => "Medium: requires understanding; distractors plausible/related.",
        QuizDifficulty.Hard => "Hard: synthesis/application; distractors subtle (misconceptions, partial truths).",
        _ => "Medium: requires understanding; distractors plausible/related.",
    };
}
