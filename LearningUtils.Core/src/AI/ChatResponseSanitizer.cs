using System.Text.RegularExpressions;

namespace LearningUtils.Core.AI;

/// <summary>Removes a reasoning model's <c>&lt;think&gt;</c> blocks from its reply.</summary>
public static class ChatResponseSanitizer
{
    // The reply is cleaned while it streams, so an unclosed <think> hides everything after it.
    private static readonly Regex Think = new(@"<think>.*?(?:</think>|$)", RegexOptions.Singleline | RegexOptions.IgnoreCase);

    /// <summary>The reply without reasoning blocks, trimmed; cleaning it again changes nothing.</summary>
    public static string Clean(string raw)
    {
        string before;
        // Repeated until stable: removing one block can join the pieces of another tag.
        do { before = raw; raw = Think.Replace(raw, ""); } while (raw != before);
        return raw.Trim();
    }

    /// <summary>False when nothing but reasoning or whitespace is left.</summary>
    public static bool HasVisibleText(string? text) => text is not null && Clean(text).Length > 0;
}
