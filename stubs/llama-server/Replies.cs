// Part of the llama-server stand-in (see Program.cs): recognises which of LearningUtils' own instructions
// (LearningUtils.Core/src/Prompts) a chat request carries and computes the reply in the format that
// instruction demands, from the words and sentences of the request itself. Nothing here is a canned answer.
using System.Text;
using System.Text.RegularExpressions;
using static LlamaServerStandIn.Text;

namespace LlamaServerStandIn;

internal static class Replies
{
    /// <summary>Picks the builder by a marker string of the instruction in the system message.</summary>
    public static string Build(string system, string user, IReadOnlyList<(string Role, string Content)> history)
    {
        // Requests are routed by fixed ordinal marker substrings, tested in this order, and the
        // first match wins, so a system text with two markers gets the earlier builder.
        // llama-server has no such routing: it passes every message through the chat template to
        // the model.
        bool Sys(string marker) => system.Contains(marker, StringComparison.Ordinal);
        bool Usr(string marker) => user.Contains(marker, StringComparison.Ordinal);

        if (Citation(system, user) is { } citation) return citation;
        if (Sys("Output ONLY the TOC list")) return TocList(user);                                            // ReformatPrompts.TocSubInstruction
        if (Sys("You tag a study question with its shape")) return Intent(Question(user));                     // RetrievalPrompts.IntentClassifierInstruction
        if (Sys("Rewrite the user's latest message as a standalone search query")) return RewriteQuery(user, history); // .QueryRewriteInstruction
        if (Sys("Write a short hypothetical answer")) return Hyde(Question(user));                            // .HydeInstruction
        if (Sys("You score candidate source chunks for relevance")) return Rerank(system, user);               // .RerankInstruction
        if (Sys("There are no sources for this notebook yet")) return EmptyNotebook(system);                  // ChatPrompts.EmptyNotebookRule
        if (Sys("GROUNDING RULES")) return GroundedAnswer(system, Question(user));                             // ChatPrompts.CitationRule
        if (Sys("You compress text without losing information")) return Compress(user);                        // CompressionPrompts
        if (Sys("You group consecutive document chunks")) return Segment(system, user);                        // TocPrompts.SegmentChunksInstruction
        if (Sys("You summarise document sections")) return SectionSummaries(user);                             // TocPrompts.SummariseSectionsInstruction
        if (Sys("You title tables")) return TableTitles(user);                                                 // TocPrompts.TableTitlesInstruction
        if (Usr("Condense these bullet points")) return Condense(Body(user));                                  // SummarizationPrompts.Phase2User
        if (Usr("Write a cohesive summary") || Sys("Reserve $…$ and $$…$$ for actual math")) return FinalSummary(system, Body(user)); // Phase3
        if (Sys("You extract key points from text") || Usr("Extract the key points from the following text")) return KeyPoints(Body(user)); // Phase1
        if (Sys("You create mindmaps as a Markdown bullet tree")) return Mindmap(Body(user));                  // MindmapPrompts
        if (Sys("You create an infographic as STRICT JSON")) return Infographic(system, Body(user));           // InfographicPrompts
        if (Sys("You create a multiple-choice quiz as STRICT JSON")) return Quiz(system, Body(user));          // QuizPrompts
        if (Sys("You are an expert translator")) return user;                                                  // TranslationPrompts: the text as it came
        if (Sys("You are an expert editor. Rewrite the user's text")) return Polish(user);                     // RewritePrompts
        if (Sys("You are a formatting expert")) return Reformat(system, user);                                 // ReformatPrompts.System
        // When no marker matches, the reply is the first two sentences of the latest user message,
        // with the history ignored, where a model would answer the whole conversation.
        return string.Join(' ', Sentences(user).Take(2));
    }

    /// <summary>
    /// Citation formatting (CitationPrompts.Instruction): one "N. " entry per "Source N" block of the request,
    /// built from its labelled fields in the named style's order; unknown fields are left out, never made up.
    /// </summary>
    private static string? Citation(string system, string user)
    {
        if (Regex.Match(system, @"You write bibliography entries in (.+?) style\.") is not { Success: true } m) return null;
        var style = m.Groups[1].Value;
        var sources = Regex.Split(user.Replace("\r", ""), @"^Source \d+\n", RegexOptions.Multiline).Skip(1)
            .Select(b => b.Split('\n').Select(l => Regex.Match(l, @"^(\w+): (.+)$")).Where(x => x.Success)
                .GroupBy(x => x.Groups[1].Value).ToDictionary(g => g.Key, g => g.First().Groups[2].Value.Trim()));
        static string? P(string? v, string format) => v is null ? null : string.Format(format, v);
        return string.Join("\n\n", sources.Select((s, i) =>
        {
            string? F(string key) => s.TryGetValue(key, out var v) ? v : null;
            var authors = F("Authors")?.Split("; ");
            var who = authors is null ? null : authors.Length == 1 ? authors[0]
                : string.Join(", ", authors[..^1]) + (style.StartsWith("APA") ? ", & " : " and ") + authors[^1];
            var (title, site, date, url) = (F("Title") ?? F("URL") ?? "Untitled", F("Site"), F("Published"), F("URL"));
            string?[] parts = style switch
            {
                _ when style.StartsWith("APA") => [who, $"({date ?? "n.d."}).", $"*{title}*.", P(site, "{0}."), url],
                _ when style.StartsWith("Harvard") => [who, $"({date?[..4] ?? "no date"})", $"*{title}*.", P(site, "{0}."),
                    P(url, "Available at: {0}"), P(F("Accessed"), "(Accessed: {0}).")],
                _ when style.StartsWith("IEEE") => [P(who, "{0},"), $"\"{title},\"", P(site, "*{0}*,"), P(date, "{0}."), P(url, "[Online]. Available: {0}")],
                _ when style.StartsWith("Vancouver") => [P(who, "{0}."), $"{title} [Internet].", P(site, "{0};"), P(date, "{0}."), P(url, "Available from: {0}")],
                _ => [P(who, "{0}."), $"\"{title}.\"", P(site, "*{0}*,"), P(date, "{0}."), url],   // MLA, Chicago
            };
            return $"{i + 1}. " + string.Join(' ', parts.Where(p => p is not null));
        }));
    }

    // ── Retrieval ────────────────────────────────────────────────────────────

    private static string Intent(string question)
    {
        var l = " " + Regex.Replace(question.ToLowerInvariant(), @"[^\p{L}\p{N}';]+", " ").Trim() + " ";
        bool Any(params string[] keys) => keys.Any(l.Contains);
        var kind = Any(" overview ") ? "overview"
            : Any(" summar", " recap ", "tl;dr") ? "summary"
            : Any(" compare", " comparison", " difference", " versus ", " vs ", " differ ") ? "comparison"
            : Any(" how to ", " how do i ", " how can i ", " how should i ", " step by step ", " procedure ") ? "howto"
            : Any(" who ", " when ", " where ", " how many ", " how much ", " what year ", " which year ", " what date ") ? "factoid"
            : Any(" list ", " which ", " name the ", " enumerate ", " what are the ", " mentioned ", " all the ") ? "enumeration"
            : Any(" what is ", " what's ", " define ", " definition ", " meaning of ", " what does ") ? "definition"
            : Any(" why ") ? "reasoning"
            : Any(" explain", " how does ", " how do ", " how is ", " describe") ? "explanation"
            : "other";
        var depth = kind == "overview" || Any(" in detail ", " detailed ", " in depth ", " thorough", " elaborate", " comprehensive ") ? "deep"
            : Any(" brief", " short ", " quick", " in one sentence ", " in a sentence ", "tl;dr") ? "brief"
            : "standard";
        var format = Any(" table ") ? "table"
            : kind == "howto" || Any(" steps ") ? "steps"
            : kind == "enumeration" || Any(" bullet") ? "bullets"
            : "prose";
        var parts = Regex.Matches(question, @"[^?]+\?").Select(m => m.Value.Trim()).Where(p => Words(p).Count >= 2).ToList();
        return Json(new { kind, depth, format, parts = parts.Count > 1 ? parts : [] });
    }

    private static readonly Regex Pronoun = new(@"\b(it|its|they|them|their|he|him|his|she|her)\b|\b(this|that|these|those)\b(?=\s*[?.!]?\s*$)", RegexOptions.IgnoreCase);

    /// <summary>The latest message with its pronoun replaced by the subject of the previous user turn.</summary>
    private static string RewriteQuery(string user, IReadOnlyList<(string Role, string Content)> history)
    {
        static string Strip(string line) => Regex.Replace(line, @"^(?:user|question|query|latest(?: message)?)\s*:\s*", "", RegexOptions.IgnoreCase);
        var lines = user.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var latest = Regex.IsMatch(user, @"^\s*(?:question|query)\s*:", RegexOptions.IgnoreCase | RegexOptions.Multiline)
            ? Question(user) : Strip(lines.LastOrDefault() ?? "");
        var earlier = history.Where(h => h.Role == "user").Select(h => h.Content)
            .Concat(lines.Where(l => !l.StartsWith("assistant", StringComparison.OrdinalIgnoreCase)).Select(Strip).Where(l => l != latest));
        var subjectLine = earlier.LastOrDefault(e => Keywords(e, 1).Count > 0);
        var query = latest;
        if (subjectLine is not null)
        {
            var subject = string.Join(' ', Words(subjectLine).Where(w => IsContent(w.ToLowerInvariant())).Take(4));
            // Only the first pronoun match is replaced, by up to four IsContent words of the last
            // earlier user line that has a keyword, with 's added for possessives; a model would
            // rewrite the question freely.
            var replaced = Pronoun.Replace(latest, m =>
                m.Value.ToLowerInvariant() is "its" or "their" or "his" or "her" ? subject + "'s" : subject, 1);
            query = replaced != latest ? replaced
                : Words(latest).Count <= 5 && Shared(Terms(subject), latest) == 0 ? latest.TrimEnd('?', '.', ' ') + " " + subject
                : latest;
        }
        return string.Join(' ', query.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(25));
    }

    private static string Hyde(string question)
    {
        var core = question.Trim().TrimEnd('?', '.', '!');
        for (var i = 0; i < 3; i++)
            core = Regex.Replace(core, @"^(?:what|who|when|where|why|how|which|whose|is|are|was|were|does|do|did|can|could|would|should|please|explain|describe|define|tell me about|list|name|give me|show me)(?:'s)?\b\s*", "", RegexOptions.IgnoreCase);
        core = Regex.Replace(core, @"\b(?:do|does|did)\s+", "", RegexOptions.IgnoreCase);
        if (core.Length == 0) core = question.Trim();
        var keys = Keywords(question, 4);
        var first = keys.Count > 0 ? $"{Cap(core)} is explained in terms of {string.Join(", ", keys)}." : Cap(core) + ".";
        return keys.Count > 1 ? $"{first} The section on {keys[0]} relates it to {keys[1]}." : first;
    }

    /// <summary>Candidate indices ordered by words shared with the question, the requested count of them.</summary>
    private static string Rerank(string system, string user)
    {
        var (pre, items) = Numbered(user);
        var keep = Regex.Match(system, @"the (\d+) most relevant") is { Success: true } m ? int.Parse(m.Groups[1].Value) : items.Count;
        var question = Regex.IsMatch(user, @"^\s*(?:question|query)\s*:", RegexOptions.IgnoreCase | RegexOptions.Multiline) ? Question(user) : pre;
        var terms = Terms(question);
        var order = items.OrderByDescending(it => Shared(terms, it.Text)).ThenBy(it => it.N).Take(keep).Select(it => it.N);
        return "[" + string.Join(", ", order) + "]";
    }

    // ── Chat ─────────────────────────────────────────────────────────────────

    private static string EmptyNotebook(string system) =>
        Regex.Match(system, "reply with: \"(.+?)\"") is { Success: true } m ? m.Groups[1].Value : Sentences(system).FirstOrDefault() ?? "";

    /// <summary>Quotes the source sentences sharing most words with the question, each ending in its [N],
    /// shaped by the RESPONSE PLAN (depth, format, parts); the rule's refusal phrase when none matches.</summary>
    private static string GroundedAnswer(string system, string question)
    {
        var refusal = Regex.Match(system, "The refusal phrase is \"(.+?)\"") is { Success: true } r ? r.Groups[1].Value : "";
        var at = system.IndexOf("── SOURCES ──", StringComparison.Ordinal);
        var (_, items) = Numbered(at >= 0 ? system[(at + "── SOURCES ──".Length)..] : "");
        var facts = new List<(string Sentence, List<int> Ns)>();
        foreach (var (n, item) in items)
            foreach (var s in Sentences(SplitHeader(item).Body))
            {
                // Source sentences are quoted verbatim rather than rephrased by a model. A
                // sentence found in several sources is kept once and gathers each source number,
                // so Cite turns "Water boils." from sources 2 and 5 into "Water boils [2][5]."
                var same = facts.FindIndex(f => f.Sentence == s);
                if (same < 0) facts.Add((s, [n]));
                else if (!facts[same].Ns.Contains(n)) facts[same].Ns.Add(n);
            }

        var count = system.Contains("DEPTH: Answer concisely") ? 2 : system.Contains("DEPTH: Lead with a one-sentence") ? 8 : 4;
        var overview = system.Contains("FOCUS: Give a comprehensive overview");
        var format = system.Contains("FORMAT: Use a short bulleted list") ? 'b'
            : system.Contains("FORMAT: Use a numbered step-by-step list") ? 's'
            : system.Contains("FORMAT: Present the answer as a GitHub-Markdown table") ? 't' : 'p';
        var parts = Regex.Match(system, @"MULTI-PART QUESTION[^\n]*\n((?:[ \t]+\d+\. [^\n]*\n?)+)") is { Success: true } mp
            ? mp.Groups[1].Value.Split('\n').Select(l => Regex.Replace(l.Trim(), @"^\d+\.\s*", "")).Where(l => l.Length > 0).ToList()
            : [];

        List<(string Sentence, List<int> Ns)> Pick(string q, int n)
        {
            if (overview)
                return items.SelectMany(it => facts.Where(f => f.Ns[0] == it.N).Take(Math.Max(1, n / Math.Max(1, items.Count)))).ToList();
            var terms = Terms(q);
            return facts.Select((f, i) => (f, score: Shared(terms, f.Sentence), i)).Where(x => x.score > 0)
                .OrderByDescending(x => x.score).ThenBy(x => x.i).Take(n).Select(x => x.f).ToList();
        }

        static string Cite((string Sentence, List<int> Ns) f)
        {
            var marks = string.Concat(f.Ns.Select(n => $"[{n}]"));
            var s = f.Sentence.TrimEnd();
            return Regex.IsMatch(s, @"[.!?]$") ? s[..^1] + " " + marks + s[^1] : s + " " + marks;
        }

        string Render(List<(string Sentence, List<int> Ns)> picked) => format switch
        {
            'b' => string.Join('\n', picked.Select(f => "- " + Cite(f))),
            's' => string.Join('\n', picked.Select((f, i) => $"{i + 1}. {Cite(f)}")),
            't' => "| # | Statement |\n|---|---|\n" + string.Join('\n', picked.Select((f, i) => $"| {i + 1} | {Cite(f).Replace('|', '/')} |")),
            _ => string.Join("\n\n", picked.Chunk(3).Select(c => string.Join(' ', c.Select(Cite)))),
        };

        if (parts.Count > 1)
            return string.Join("\n\n", parts.Select(p => Pick(p, Math.Max(2, count / parts.Count)) is { Count: > 0 } picked
                ? $"**{p}**\n\n{Render(picked)}" : $"**{p}**\n\n{refusal}"));
        var answer = Pick(question, count);
        return answer.Count > 0 ? Render(answer) : refusal;
    }

    private static readonly string[] Fillers =
    [
        "it is worth noting that", "it should be noted that", "needless to say", "as a matter of fact", "in other words",
        "in fact", "of course", "basically", "actually", "really", "very", "quite", "rather", "simply", "somewhat",
        "perhaps", "arguably", "essentially", "literally", "obviously", "clearly", "indeed", "moreover", "furthermore", "additionally",
    ];

    /// <summary>Drops fillers, hedges, articles, reference markers and repeated sentences; numbers, names and
    /// terms stay verbatim; table rows become compact "a | b" lines.</summary>
    private static string Compress(string text)
    {
        var seen = new HashSet<string>();
        var output = new List<string>();
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || Regex.IsMatch(line, @"^\|[\s:|-]+$")) continue;
            if (line.StartsWith('|')) { output.Add(Regex.Replace(line.Trim('|').Trim(), @"\s*\|\s*", " | ")); continue; }
            foreach (var f in Fillers) line = Regex.Replace(line, $@"\b{f}\b,?\s*", "", RegexOptions.IgnoreCase);
            line = Regex.Replace(line, @"\bin order to\b", "to");
            // Articles are dropped wherever they occur in lower case, but capitalised ones only at
            // line start or after a sentence end. This is a regex rewrite where a model would
            // paraphrase.
            line = Regex.Replace(line, @"\b(?:the|a|an)\s+|(?<=^|[.!?]\s)(?:The|A|An)\s+", "");
            line = Regex.Replace(line, @"\s*\[\d+(?:\s*[,–-]\s*\d+)*\]|\s*\([^()]*et al\.?[^()]*\)", "");
            line = Regex.Replace(line, @"\s{2,}", " ").Trim();
            // Because seen spans the whole text, a sentence repeated on any later line, compared
            // case-insensitively, is dropped.
            var kept = Regex.Split(line, @"(?<=[.!?])\s+").Where(s => s.Length > 0 && seen.Add(s.ToLowerInvariant())).Select(Cap);
            var joined = string.Join(' ', kept);
            if (joined.Length > 0) output.Add(joined);
        }
        return string.Join('\n', output);
    }

    // ── Table of contents ────────────────────────────────────────────────────

    /// <summary>Cuts the chunk list where neighbouring chunks share fewest words (or a heading starts),
    /// into 3–8 contiguous sections titled by their heading or top words.</summary>
    private static string Segment(string system, string user)
    {
        var (_, items) = Numbered(user);
        var max = Regex.Match(system, @"indices 0\.\.(\d+)") is { Success: true } m ? int.Parse(m.Groups[1].Value) : items.Count - 1;
        var n = max + 1;
        if (n <= 0) return "[]";
        var texts = Enumerable.Range(0, n).Select(i => items.FirstOrDefault(it => it.N == i).Text ?? "").ToArray();
        // The section count is n/3 rounded, kept within 3–8 and never above n, so 10 chunks give 3
        // sections. Chunks starting with an 'h' block sort first as cut points, then those with
        // the lowest Similarity, with ties going to the ones nearest the ideal cuts 3.33 and 6.67.
        // A model would choose the boundaries by reading.
        var k = Math.Min(n, Math.Clamp((int)Math.Round(n / 3.0), 3, 8));
        var ideal = Enumerable.Range(1, k - 1).Select(j => j * n / (double)k).ToList();
        var cuts = Enumerable.Range(1, n - 1)
            .OrderBy(i => Blocks(texts[i]).FirstOrDefault()?.Kind == 'h' ? -1 : Similarity(texts[i - 1], texts[i]))
            .ThenBy(i => ideal.Min(e => Math.Abs(e - i)))
            .Take(k - 1).OrderBy(i => i).ToList();
        var starts = new List<int> { 0 };
        starts.AddRange(cuts);
        var sections = starts.Select((start, j) =>
        {
            var end = j + 1 < starts.Count ? starts[j + 1] - 1 : n - 1;
            var body = string.Join("\n\n", texts[start..(end + 1)]);
            var title = Title(body) is { Length: > 0 } t ? t : $"Part {j + 1}";
            var summary = Clip(Sentences(body).FirstOrDefault(s => !s.StartsWith('|')) ?? title, 30);
            return new { title, summary, startChunk = start, endChunk = end };
        });
        return Json(sections.ToList());
    }

    private static double Similarity(string a, string b)
    {
        var x = Terms(a);
        var y = Terms(b);
        return x.Count + y.Count == 0 ? 0 : x.Intersect(y).Count() / (double)x.Union(y).Count();
    }

    private static string SectionSummaries(string user) =>
        Json(Numbered(user).Items.Select(it => new { i = it.N, summary = DescribeSection(it.Text) }).ToList());

    /// <summary>The section's first sentence, plus an explicit note when it holds results, a table or metrics.</summary>
    private static string DescribeSection(string section)
    {
        var (header, body) = SplitHeader(section);
        var about = Clip(Sentences(body).FirstOrDefault(s => !s.StartsWith('|')) ?? header, 25);
        if (about.Length > 0 && !Regex.IsMatch(about, @"[.!?…]$")) about += ".";
        var notes = new List<string>();
        if (Regex.IsMatch(body, @"\bresults?\b", RegexOptions.IgnoreCase)) notes.Add("results");
        if (body.Contains("Table:") || Regex.IsMatch(body, @"(^|\n)\s*\||\bTable\s+\d")) notes.Add("a table");
        if (Numbers(body).Count >= 2 || body.Contains('%')) notes.Add("metrics");
        if (notes.Count == 0) return about;
        var list = notes.Count == 1 ? notes[0] : string.Join(", ", notes.SkipLast(1)) + " and " + notes[^1];
        return $"{about} It contains {list}.".Trim();
    }

    private static string TableTitles(string user) =>
        Json(Numbered(user).Items.Select(it => new { i = it.N, title = TableTitle(it.Text) }).ToList());

    /// <summary>The table's caption, else its column headers (with the section when one is named).</summary>
    private static string TableTitle(string table)
    {
        var caption = Regex.Match(table, @"^\s*(?:caption|table(?:\s+\d+)?)\s*[:.]\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        if (caption.Success && Words(caption.Groups[1].Value).Count > 0) return Clip(caption.Groups[1].Value.Trim(), 18);
        var section = Regex.Match(table, @"^\s*section\s*:\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        var header = table.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith('|'));
        if (header is null) return Label(table, 10);
        var cells = string.Join(", ", header.Trim('|').Split('|').Select(c => c.Trim()).Where(c => c.Length > 0));
        return Clip(section.Success ? $"{section.Groups[1].Value.Trim()}: {cells}" : cells, 18);
    }

    // ── Summary (three phases) ───────────────────────────────────────────────

    private static string KeyPoints(string text)
    {
        var sentences = Sentences(text);
        // This keeps half the sentences, rounded up and between 1 and 10, chosen by Weight and
        // listed back in text order, so 7 sentences give 4 points; a model would write its own
        // points.
        var k = Math.Clamp((sentences.Count + 1) / 2, 1, 10);
        return string.Join('\n', sentences.Select((s, i) => (s, i)).OrderByDescending(x => Weight(x.s)).ThenBy(x => x.i)
            .Take(k).OrderBy(x => x.i).Select(x => "- " + x.s));
    }

    private static List<string> Points(string text)
    {
        var bullets = text.Split('\n').Select(l => l.Trim()).Where(l => Regex.IsMatch(l, @"^[-*•]\s+")).Select(l => l[1..].Trim()).ToList();
        return bullets.Count > 0 ? bullets : Sentences(text);
    }

    /// <summary>Keeps each point unless most of its words were already said by a kept one.</summary>
    private static string Condense(string text)
    {
        var kept = new List<(string Point, HashSet<string> Terms)>();
        foreach (var p in Points(text))
        {
            var t = Terms(p);
            // A point is dropped when it has no terms or when its terms overlap a kept point's by
            // at least 70% of the smaller set; this fixed rule stands in for a model's merging.
            if (t.Count == 0 || kept.Any(k => t.Intersect(k.Terms).Count() >= 0.7 * Math.Min(t.Count, k.Terms.Count))) continue;
            kept.Add((p, t));
        }
        return string.Join('\n', kept.Select(k => "- " + k.Point));
    }

    /// <summary>Weaves the points into the length and style the phase-3 instruction names, key terms in bold.</summary>
    private static string FinalSummary(string system, string text)
    {
        var take = system.Contains("brief summary of 2–3 sentences") ? 3 : system.Contains("comprehensive, detailed") ? int.MaxValue : 8;
        var points = Points(text).Take(take).Select(p => Regex.IsMatch(p, @"[.!?…]$") ? p : p + ".").ToList();
        var keys = Keywords(string.Join(' ', points), 3);
        string Heading(IEnumerable<string> group) => "### " + (Keywords(string.Join(' ', group), 2) is { Count: > 0 } k ? string.Join(' ', k.Select(Cap)) : Label(group.First(), 3));
        var body = system.Contains("numbered list") ? string.Join('\n', points.Select((p, i) => $"{i + 1}. {p}"))
            : system.Contains("bullet points grouped under short headings") ? string.Join("\n\n", points.Chunk(3).Select(g => Heading(g) + "\n" + string.Join('\n', g.Select(p => "- " + p))))
            : system.Contains("academic style") ? string.Join("\n\n", points.Chunk(3).Select(g => Heading(g) + "\n\n" + string.Join(' ', g)))
            : string.Join("\n\n", points.Chunk(3).Select(g => string.Join(' ', g)));
        return $"## {Title(text)}\n\n{Bold(body, keys)}";
    }

    // ── Artifacts ────────────────────────────────────────────────────────────

    /// <summary>'# Root' then '- ' branches (the text's headings, else groups of sentences) with 2-space sub-bullets.</summary>
    private static string Mindmap(string text)
    {
        var blocks = Blocks(text);
        var headings = blocks.Where(b => b.Kind == 'h').ToList();
        var rootHeading = headings.Count > 0 && headings.Count(h => h.Level <= headings[0].Level) == 1 ? headings[0] : null;
        var groups = new List<(string Label, List<string> Children)>();
        var branchHeads = headings.Where(h => h != rootHeading).ToList();
        if (branchHeads.Count >= 2)
        {
            var level = branchHeads.Min(h => h.Level);
            foreach (var b in blocks.Where(b => b != rootHeading))
            {
                if (b.Kind == 'h' && b.Level == level) groups.Add((Label(b.Text, 6), []));
                else if (groups.Count > 0 && b.Kind != 't') groups[^1].Children.AddRange(b.Kind == 'h' ? [b.Text] : Sentences(b.Text));
            }
        }
        else
        {
            var sentences = Sentences(text).Where(s => !s.StartsWith('|')).ToList();
            // The branch count is min(7, max(min(4, count), count/3)), so 10 sentences give 4
            // branches and 2 sentences give 2. Every branch therefore gets at least one sentence
            // and part[0] exists. A model would group ideas by meaning, not by position.
            var branches = Math.Min(7, Math.Max(Math.Min(4, sentences.Count), sentences.Count / 3));
            for (var g = 0; g < branches; g++)
            {
                var part = sentences.Skip(g * sentences.Count / branches).Take((g + 1) * sentences.Count / branches - g * sentences.Count / branches).ToList();
                var keys = Keywords(string.Join(' ', part), 2);
                groups.Add((keys.Count > 0 ? string.Join(' ', keys.Select(Cap)) : Label(part[0], 3), part));
            }
        }

        var sb = new StringBuilder($"# {(rootHeading is null ? Title(text) : Label(rootHeading.Text, 6))}\n");
        var usedBranches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (label, children) in groups.Take(7))
        {
            if (!usedBranches.Add(label)) continue;
            sb.Append($"- {label}\n");
            var labels = children.Select(c => Label(c, 5))
                .Concat(Keywords(string.Join(' ', children), 4).Select(Cap))
                .Where(c => c.Length > 0 && !c.Equals(label, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(Math.Max(2, Math.Min(5, children.Count)));
            foreach (var c in labels) sb.Append($"  - {c}\n");
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>Infographic JSON per the prompt's schema: hero, stats and a chart from the numbers in the text
    /// (else word counts), key points, and timeline / steps / definitions / flashcards / callout where the text has them.</summary>
    private static string Infographic(string system, string text)
    {
        var cap = system.Contains("Density: 3–5 sections") ? 4 : system.Contains("Density: all applicable") ? int.MaxValue : 7;
        var title = Title(text);
        var sentences = Sentences(text).Where(s => !s.StartsWith('|')).ToList();
        var ranked = sentences.Select((s, i) => (s, i)).OrderByDescending(x => Weight(x.s)).ThenBy(x => x.i).Select(x => x.s).ToList();
        var numbers = Numbers(text);
        var values = numbers.Where(v => !IsYear(v.Value, v.Percent)).DistinctBy(v => v.Label).ToList();
        var years = numbers.Where(v => IsYear(v.Value, v.Percent)).DistinctBy(v => v.Display).ToList();
        var keys = Keywords(text, 6);
        int Mentions(string k) => TermList(text).Count(t => t == Stem(k.ToLowerInvariant()));

        var sections = new List<object> { new { type = "hero", title, subtitle = sentences.Count > 0 ? Clip(sentences[0], 12) : null } };
        sections.Add(new
        {
            type = "stats",
            items = values.Count > 0
                ? values.Take(4).Select(v => new { value = v.Display, label = Clip(v.Label, 4) }).ToList()
                : keys.Take(4).Select(k => new { value = Mentions(k).ToString(), label = Cap(k) }).ToList(),
        });
        var fromNumbers = values.Count >= 2;
        var points = fromNumbers
            ? values.Take(8).Select(v => new { x = Clip(v.Label, 3), y = v.Value }).ToList()
            : keys.Select(k => new { x = Cap(k), y = (double)Mentions(k) }).ToList();
        // A pie chart is chosen only when two to six numbers are all percentages. Otherwise the
        // chart is a bar chart, whose points are keyword mention counts when the text has fewer
        // than two non-year numbers. A model would pick the chart from the content.
        var pie = fromNumbers && points.Count <= 6 && values.Take(8).All(v => v.Percent);
        sections.Add(new { type = "chart", chartType = pie ? "pie" : "bar", series = new[] { new { name = title, points } } });
        if (ranked.Count > 0)
            sections.Add(new { type = "keypoints", items = ranked.Take(4).Select(s => new { title = Label(s, 4), body = Clip(s, 30) }).ToList() });
        if (years.Count >= 2)
            sections.Add(new { type = "timeline", items = years.Take(6).Select(y => new { date = y.Display, title = Label(y.Sentence, 4), body = Clip(y.Sentence, 30) }).ToList() });
        var steps = Blocks(text).Where(b => b.Kind == 'l').Select(b => b.Text).ToList();
        if (steps.Count >= 2)
            sections.Add(new { type = "steps", items = steps.Take(6).Select(s => new { title = Label(s, 4), body = Clip(s, 30) }).ToList() });
        var defs = sentences.Select(s => Regex.Match(s, @"^(?<t>\p{L}[^,;:%\d]{0,40}?)\s+(?:is|are|refers to|means)\s+(?<d>(?:a|an|the)\s.+)$"))
            .Where(m => m.Success).Take(5).Select(m => (Term: Label(m.Groups["t"].Value, 6), Def: Clip(m.Groups["d"].Value.TrimEnd('.'), 30))).ToList();
        if (defs.Count > 0)
        {
            sections.Add(new { type = "definitions", items = defs.Select(d => new { term = d.Term, definition = d.Def }).ToList() });
            sections.Add(new { type = "flashcards", items = defs.Select(d => new { question = d.Term + "?", answer = d.Def }).ToList() });
        }
        if (ranked.Count > 0) sections.Add(new { type = "callout", tone = "info", body = Clip(ranked[0], 30) });
        return Json(new { title, sections = sections.Take(cap).ToList() });
    }

    /// <summary>Exactly the requested number of fill-in-the-blank questions from the text's sentences, four options
    /// each (distractors are other numbers or terms of the text), the correct position varying.</summary>
    private static string Quiz(string system, string text)
    {
        var count = Regex.Match(system, @"EXACTLY (\d+) questions") is { Success: true } m ? int.Parse(m.Groups[1].Value) : 5;
        var sentences = Sentences(text).Where(s => !s.StartsWith('|') && Words(s).Count >= 4)
            .Select((s, i) => (s, i)).OrderByDescending(x => Weight(x.s)).ThenBy(x => x.i).Select(x => x.s).ToList();
        var numbers = Words(text).Where(IsNumber).Distinct().ToList();
        var vocabulary = Keywords(text, 60).Where(w => w.Length > 3).ToList();
        var terms = sentences.Select(AnswerTerms).ToList();
        var pairs = new List<(string Sentence, string Answer)>();
        // Answers are taken round-robin: the first answer term of every sentence in Weight order,
        // then each second term, then each third. Questions cycle through these pairs when count
        // exceeds them, where a model would write new questions.
        for (var round = 0; round < 3; round++)
            for (var i = 0; i < sentences.Count; i++)
                if (round < terms[i].Count) pairs.Add((sentences[i], terms[i][round]));
        if (pairs.Count == 0) pairs.Add((text.Trim(), Words(text).FirstOrDefault() ?? text.Trim()));

        var questions = Enumerable.Range(0, Math.Max(0, count)).Select(q =>
        {
            var (sentence, answer) = pairs[q % pairs.Count];
            var inSentence = Words(sentence).Select(w => w.ToLowerInvariant()).ToHashSet();
            var pool = (IsNumber(answer) ? numbers.Concat(NumberVariants(answer)) : vocabulary.Concat(Words(text).Where(w => w.Length > 2)))
                .Where(w => !w.Equals(answer, StringComparison.OrdinalIgnoreCase) && !inSentence.Contains(w.ToLowerInvariant()))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var options = Enumerable.Range(0, Math.Min(3, pool.Count)).Select(k => pool[(q + k) % pool.Count]).ToList();
            for (var k = options.Count; k < 3; k++) options.Add($"{answer} ({k + 1})");
            // The correct option's position cycles 1, 0, 3, 2 as q goes 0, 1, 2, 3, since it is
            // (3q+1) mod 4.
            var correctIndex = (q * 3 + 1) % 4;
            options.Insert(correctIndex, answer);
            var blank = new Regex(@"(?<![\p{L}\p{N}])" + Regex.Escape(answer) + @"(?![\p{L}\p{N}])").Replace(sentence, "_____", 1);
            var at = Math.Max(0, blank.IndexOf("_____", StringComparison.Ordinal) - 80);
            var shown = blank.Length <= 170 ? blank : (at > 0 ? "…" : "") + blank.Substring(at, Math.Min(170, blank.Length - at)) + "…";
            return new
            {
                prompt = "Fill in the blank: " + shown,
                options = options.Select(o => o.Length < 100 ? o : o[..98] + "…").ToList(),
                correctIndex,
                explanation = $"The text states: \"{Clip(sentence, 35)}\"",
            };
        }).ToList();
        return Json(new { title = Label(Title(text), 5), questions });
    }

    /// <summary>The words of a sentence worth asking for: numbers, then names, then the longest terms.</summary>
    private static List<string> AnswerTerms(string sentence)
    {
        var words = Words(sentence);
        return words.Where(IsNumber)
            .Concat(words.Skip(1).Where(w => char.IsUpper(w[0]) && IsContent(w.ToLowerInvariant())))
            .Concat(words.Where(w => w.Length >= 4 && !IsNumber(w) && IsContent(w.ToLowerInvariant())).OrderByDescending(w => w.Length))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static IEnumerable<string> NumberVariants(string number)
    {
        var pct = number.EndsWith('%') ? "%" : "";
        var raw = number.TrimEnd('%').Replace(",", "");
        if (!double.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, out var v)) yield break;
        var decimals = raw.Contains('.') ? raw.Length - raw.IndexOf('.') - 1 : 0;
        // Distractors for a number keep its decimals and percent sign: "12.5%" gives 25.0%, 6.2%
        // (Math.Round rounds 6.25 to even), 13.5% and 22.5%, where a model would invent its own
        // wrong answers.
        foreach (var x in new[] { v * 2, v / 2, v + 1, v + 10 })
            yield return Math.Round(x, decimals).ToString("F" + decimals, System.Globalization.CultureInfo.InvariantCulture) + pct;
    }

    // ── Transformations ──────────────────────────────────────────────────────

    private static readonly (string From, string To)[] Contractions =
    [
        ("can't", "cannot"), ("won't", "will not"), ("n't", " not"), ("'re", " are"), ("'ve", " have"), ("'ll", " will"),
        ("'m", " am"), ("it's", "it is"), ("that's", "that is"), ("there's", "there is"), ("let's", "let us"),
    ];

    /// <summary>A clear, polished version: contractions spelled out, spacing tidied, sentences capitalised and closed.</summary>
    private static string Polish(string text) => string.Join('\n', text.Replace("\r", "").Split('\n').Select(line =>
    {
        var l = line.Replace('’', '\'');
        // Contractions are expanded in list order, so can't and won't are handled before the
        // general n't. The lower-case replacement of a leading "Can't" is capitalised again by the
        // sentence-start rule below.
        foreach (var (from, to) in Contractions) l = Regex.Replace(l, Regex.Escape(from), to, RegexOptions.IgnoreCase);
        l = Regex.Replace(l, @"(?<=\S) {2,}", " ").TrimEnd();
        l = Regex.Replace(l, @"\bi\b", "I");
        l = Regex.Replace(l, @"(^\s*|[.!?]\s+)(\p{Ll})", m => m.Groups[1].Value + m.Groups[2].Value.ToUpperInvariant());
        var plain = l.Trim().Length > 0 && !Regex.IsMatch(l.Trim(), @"^([#|>*-]|\d+[.)])");
        return plain && Words(l).Count > 3 && !Regex.IsMatch(l, @"[.!?:;""”)]$") ? l + "." : l;
    }));

    /// <summary>The text restructured in the first requested format (bullets, numbered, table, outline, Q&amp;A),
    /// grouped by its headings or paragraphs, with headings and bold key terms when asked.</summary>
    private static string Reformat(string system, string text)
    {
        var named = Regex.Match(system, @"Use the following format\(s\) where appropriate: (.+?)\.(?:\s|$)");
        var first = named.Success ? named.Groups[1].Value.Split(',')[0].Trim().ToLowerInvariant() : "bullets";
        var kind = first.Contains("number") ? 'n' : first.Contains("table") ? 't' : first.Contains("outline") ? 'o'
            : first.Contains("q&a") || first.Contains("question") ? 'q' : 'b';
        var addHeadings = system.Contains("Insert Markdown headings");

        var groups = new List<(string? Head, List<string> Lines, List<string> Rows)>();
        foreach (var b in Blocks(text))
        {
            if (b.Kind == 'h') { groups.Add((b.Text, [], [])); continue; }
            if (groups.Count == 0 || (b.Kind == 'p' && groups[^1].Head is null && groups[^1].Lines.Count > 0)) groups.Add((null, [], []));
            if (b.Kind == 't') groups[^1].Rows.Add(b.Text);
            else groups[^1].Lines.AddRange(b.Kind == 'p' ? Sentences(b.Text) : [b.Text]);
        }

        var output = groups.Select(g =>
        {
            var sb = new StringBuilder();
            var head = g.Head ?? (addHeadings ? string.Join(' ', Keywords(string.Join(' ', g.Lines.Concat(g.Rows)), 3).Select(Cap)) : null);
            if (!string.IsNullOrWhiteSpace(head)) sb.Append($"## {head}\n\n");
            var lines = g.Lines;
            sb.Append(kind switch
            {
                'n' => string.Join('\n', lines.Select((s, i) => $"{i + 1}. {s}")),
                't' when lines.Count > 0 => "| # | Point |\n|---|---|\n" + string.Join('\n', lines.Select((s, i) => $"| {i + 1} | {s.Replace('|', '/')} |")),
                'o' => string.Join('\n', lines.Select(s => $"- {Label(s, 4)}\n  - {s}")),
                'q' => string.Join("\n\n", lines.Select(s => $"**Q:** {Label(s, 6)}?\n**A:** {s}")),
                _ => string.Join('\n', lines.Select(s => "- " + s)),
            });
            if (g.Rows.Count > 0)
            {
                var cols = g.Rows[0].Trim('|').Split('|').Length;
                sb.Append((lines.Count > 0 ? "\n\n" : "") + g.Rows[0] + "\n|" + string.Concat(Enumerable.Repeat("---|", cols)) + "\n" + string.Join('\n', g.Rows.Skip(1)));
            }
            return sb.ToString().Trim();
        }).Where(s => s.Length > 0);
        var result = string.Join("\n\n", output);
        return system.Contains("Bold key terms with **term**") ? Bold(result, Keywords(text, 3)) : result;
    }

    /// <summary>One '- [Heading](#heading)' line per heading of the document.</summary>
    private static string TocList(string text) => string.Join('\n', Blocks(text).Where(b => b.Kind == 'h').Select(b =>
        $"- [{b.Text}](#{Regex.Replace(Regex.Replace(b.Text.ToLowerInvariant(), @"[^\p{L}\p{N}\s-]", "").Trim(), @"\s+", "-")})"));
}
