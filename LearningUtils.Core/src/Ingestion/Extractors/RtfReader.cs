using System.Globalization;
using System.Text;

namespace LearningUtils.Core.Ingestion.Extractors;

public sealed class RtfReader : ITextExtractor
{
    public IReadOnlyCollection<string> Extensions { get; } = new[] { ".rtf" };

    public Task<string> ExtractAsync(byte[] data, CancellationToken ct = default)
    {
        var rtf = Encoding.UTF8.GetString(data);
        return Task.FromResult(RtfToText(rtf).Trim());
    }

    /// <summary>
    /// Best-effort RTF → text. Covers the handful of RTF essentials: paragraph
    /// breaks (<c>\par</c>), Unicode (<c>\uN</c>), literal-character escapes
    /// (<c>\\ \{ \}</c>), hex escapes (<c>\'hh</c> taken as a single
    /// character code) and discarding the font/style/embedded tables and
    /// ignorable destinations that just add noise.
    /// </summary>
    private static string RtfToText(string rtf)
    {
        var output = new StringBuilder();
        var skipStack = new Stack<bool>();
        var dropping = false; // currently inside a destination we discard

        var i = 0;
        while (i < rtf.Length)
        {
            var c = rtf[i];

            if (c == '{')
            {
                // Each group remembers the drop state outside it, so closing the group restores
                // that state.
                skipStack.Push(dropping);
                i++;
                continue;
            }
            if (c == '}')
            {
                // A stray closing brace with nothing pushed is ignored instead of throwing.
                if (skipStack.Count > 0)
                {
                    dropping = skipStack.Pop();
                }
                i++;
                continue;
            }

            // Raw line breaks in RTF source are formatting only; real breaks come from \par and
            // similar words.
            if (c == '\r' || c == '\n')
            {
                i++;
                continue;
            }

            if (c != '\\')
            {
                if (!dropping)
                {
                    output.Append(c);
                }
                i++;
                continue;
            }

            // Control sequence begins with a backslash.
            i++;
            if (i >= rtf.Length)
            {
                break;
            }

            var next = rtf[i];

            // Literal-character escapes: \\ \{ \}
            if (next is '\\' or '{' or '}')
            {
                if (!dropping)
                {
                    output.Append(next);
                }
                i++;
                continue;
            }

            // Ignorable destination: \*
            if (next == '*')
            {
                // Stays set until the enclosing group closes, discarding the whole ignorable
                // destination.
                dropping = true;
                i++;
                continue;
            }

            // Hex escape: \'hh
            if (next == '\'')
            {
                i++;
                // A truncated \' at the end of input is dropped without output.
                if (i + 1 < rtf.Length)
                {
                    var hex = rtf.Substring(i, 2);
                    i += 2;
                    if (!dropping && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
                    {
                        // The hex value is taken as a character code directly, with no code-page
                        // translation.
                        output.Append((char)code);
                    }
                }
                continue;
            }

            // Plain control word: a letter run (plus optional signed number).
            if (!char.IsLetter(next))
            {
                // Unknown/unsupported single-char control symbol; ignore.
                i++;
                continue;
            }

            var wordStart = i;
            while (i < rtf.Length && char.IsLetter(rtf[i]))
            {
                i++;
            }
            var word = rtf[wordStart..i];

            var negative = false;
            if (i < rtf.Length && rtf[i] == '-')
            {
                negative = true;
                i++;
            }
            var number = 0;
            var hasNumber = false;
            while (i < rtf.Length && char.IsDigit(rtf[i]))
            {
                hasNumber = true;
                // Integer overflow is unchecked here, so very long digit runs wrap.
                number = number * 10 + (rtf[i] - '0');
                i++;
            }
            // The single delimiter space following a control word is consumed.
            if (i < rtf.Length && rtf[i] == ' ')
            {
                i++;
            }

            switch (word)
            {
                case "par":
                case "line":
                case "sect":
                case "page":
                    if (!dropping)
                    {
                        output.Append('\n');
                    }
                    break;
                case "tab":
                    if (!dropping)
                    {
                        output.Append('\t');
                    }
                    break;
                case "u":
                    if (!hasNumber)
                    {
                        break;
                    }
                    // A \uN is followed by a fallback character (usually '?')
                    // that must be skipped once.
                    if (!dropping)
                    {
                        var codePoint = negative ? 65536 - number : number;
                        output.Append((char)(codePoint & 0xFFFF));
                    }
                    // The fallback is a plain character or a \'hh hex escape, and is skipped; any
                    // other escape, a group brace or the end of input is left alone.
                    if (i + 3 < rtf.Length && rtf[i] == '\\' && rtf[i + 1] == '\'')
                    {
                        i += 4;
                    }
                    else if (i < rtf.Length && rtf[i] is not ('\\' or '{' or '}'))
                    {
                        i++;
                    }
                    break;
                case "pict" or "info" or "fonttbl" or "rsidtbl" or "colortbl" or "stylesheet" or "themedata":
                    // Embedded tables/objects: skip the whole group.
                    dropping = true;
                    break;
            }
        }

        return output.ToString();
    }
}
