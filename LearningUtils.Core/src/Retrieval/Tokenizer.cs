/*
 * Breaks text into lowercase tokens made of runs of letters and digits. For example, "GShard-600B,
 * v2" gives ["gshard", "600b", "v2"].
 */
using System.Globalization;
using System.Text;

namespace LearningUtils.Core.Retrieval;

/// <summary>Unicode-aware tokenizer: lowercase (invariant culture) and split on
/// non-letter/digit boundaries.</summary>
public static class Tokenizer
{
    public static List<string> Tokenize(string? text)
    {
        var tokens = new List<string>();
        if (string.IsNullOrEmpty(text))
        {
            return tokens;
        }

        var current = new StringBuilder();
        foreach (var ch in text)
        {
            // Characters are tested one at a time, so a combining mark, which is not a letter,
            // ends the token.
            if (char.IsLetterOrDigit(ch))
            {
                current.Append(char.ToLower(ch, CultureInfo.InvariantCulture));
            }
            else if (current.Length > 0)
            {
                tokens.Add(current.ToString());
                current.Clear();
            }
        }

        // Flushes the trailing run when the text ends on a letter or digit.
        if (current.Length > 0)
        {
            tokens.Add(current.ToString());
        }

        return tokens;
    }
}
