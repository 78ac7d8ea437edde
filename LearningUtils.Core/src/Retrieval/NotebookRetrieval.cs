using LearningUtils.Core.AI;
using LearningUtils.Core.Embeddings;
using LearningUtils.Core.Models;

namespace LearningUtils.Core.Retrieval;

/// <summary>
/// Hybrid retrieval over a <see cref="RetrievalFile"/>:
///
/// 1. HyDE — embed the model's guess of what the answer looks like rather than the
///    raw question (Gao et al. 2022).
/// 2. Hybrid BM25 + dense with min-max normalization — exact-term recall for
///    identifiers, definitions, headings ("Results", "Table 3") so the model isn't
///    forced to guess a value out of unrelated context.
/// 3. Rerank over an over-fetched pool of the best blended candidates.
/// 4. Section-level expansion + dedup — grow each kept chunk within its section up to
///    the expand cap so neighbor-heavy content fits in one shot, and dedup overlapping
///    windows so we don't ship the same content multiple times under different [N]
///    indices.
///
/// In multi-part mode (intent.SubQuestions populated) each part runs its own full
/// hybrid pipeline; results are merged and deduplicated across parts.
/// </summary>
public sealed class NotebookRetrieval(AIService ai, IEmbeddingProvider embedder)
{
    /// <summary>Pool size before reranking.</summary>
    private const int PrerankPool = 20;

    public async Task<RetrievalResult> RetrieveAsync(
        IReadOnlyList<RetrievalFile> files,
        string searchQuery,
        QueryIntent intent,
        CancellationToken ct = default)
    {
        var candidates = Flatten(files);
        var totalChunks = candidates.Count;
        // With no chunks in any file, the indexed path is skipped entirely and raw text is
        // returned instead.
        if (totalChunks == 0)
        {
            return BuildFullTextFallback(files);
        }

        // One BM25 index over every chunk of every file is built once and shared by all
        // sub-question passes.
        var bm25 = new BM25Scorer(candidates.Select(c => Tokenizer.Tokenize(c.Chunk.Text)).ToList());

        List<Emitted> emitted;
        // A compound flag with one or no sub-questions runs as a single query.
        if (intent.IsCompound && intent.SubQuestions is { Count: > 1 })
        {
            emitted = await RunMultiPartAsync(files, candidates, bm25, searchQuery, intent, ct);
        }
        else
        {
            emitted = await RunSingleAsync(files, candidates, bm25, searchQuery, intent, intent.RetrievalTopK, ct);
        }

        return Number(emitted, totalChunks, files.Count);
    }

    /// <summary>
    /// Multi-part (compound) query: run one retrieval pass per sub-question and
    /// concatenate. Results are deduplicated by (file name, anchor position) so the
    /// same passage isn't shipped twice if both parts cover it.
    /// </summary>
    private async Task<List<Emitted>> RunMultiPartAsync(
        IReadOnlyList<RetrievalFile> files,
        List<Candidate> candidates,
        BM25Scorer bm25,
        string searchQuery,
        QueryIntent intent,
        CancellationToken ct)
    {
        var subQuestions = intent.SubQuestions!;
        var topK = intent.RetrievalTopK;
        // Split budget evenly across sub-questions; floor at 4 chunks each so a thin
        // part still gets enough coverage to be useful.
        var perPartTopK = Math.Max(4, (int)Math.Ceiling((double)Math.Max(topK, 8) / subQuestions.Count));
        // Cap merged total at 16 so multi-part queries don't balloon the prompt.
        var mergeCap = Math.Min(16, Math.Max(topK, subQuestions.Count * 4));

        var merged = new List<Emitted>();
        var seenKeys = new HashSet<string>();

        foreach (var subQ in subQuestions)
        {
            // Each part gets a fresh Deduper inside RunSingleAsync, so overlap across parts is
            // caught only by the exact anchor key below. Windows that overlap with different
            // anchors are both kept.
            var partEmitted = await RunSingleAsync(files, candidates, bm25, subQ, intent, perPartTopK, ct);
            foreach (var e in partEmitted)
            {
                // Use (fileName, position) as the dedup key — section-level expansion
                // gives us exact start positions that don't overlap unless the same
                // section was emitted by both parts (in which case we want just one).
                var key = $"{e.FileName}|{e.AnchorPosition}";
                if (seenKeys.Add(key))
                {
                    merged.Add(e);
                }

                if (merged.Count >= mergeCap)
                {
                    break;
                }
            }
            if (merged.Count >= mergeCap)
            {
                break;
            }
        }

        return merged;
    }

    private async Task<List<Emitted>> RunSingleAsync(
        IReadOnlyList<RetrievalFile> files,
        List<Candidate> candidates,
        BM25Scorer bm25,
        string searchQuery,
        QueryIntent intent,
        int topK,
        CancellationToken ct)
    {
        var hydeText = await ai.HydeAsync(searchQuery, ct);
        // An empty or whitespace HyDE answer falls back to the raw question. BM25 below always
        // uses the raw question, never the HyDE text.
        var probeText = string.IsNullOrWhiteSpace(hydeText) ? searchQuery : hydeText;

        float[] queryVector;
        try
        {
            queryVector = await embedder.EmbedAsync(probeText, EmbeddingKind.Query, ct);
        }
        catch
        {
            // Any embedding failure leaves an empty vector. Dense scoring then rests on whatever
            // Cosine returns for an empty input, and retrieval continues.
            queryVector = [];
        }

        var queryTokens = Tokenizer.Tokenize(searchQuery);
        var resultsQuery = RetrievalTerms.IsResultsQuery(searchQuery);

        // Hybrid fusion with min-max normalization: BM25 over all chunks, dense cosine
        // over all chunks. Each side normalized independently to [0, 1] before blending
        // so an unnormalized BM25 spike can't crush dense.
        var denseScores = new double[candidates.Count];
        for (var i = 0; i < candidates.Count; i++)
        {
            denseScores[i] = EmbeddingMath.Cosine(queryVector, EmbeddingMath.Unpack(candidates[i].Chunk.Embedding));
        }
        var bm25Scores = bm25.ScoreAll(queryTokens);
        // Each side is normalized on its own over all candidates before blending, so the two score
        // scales are comparable.
        var denseNorm = RetrievalMath.MinMaxNormalize(denseScores);
        var bm25Norm = RetrievalMath.MinMaxNormalize(bm25Scores);

        var blendScores = new double[candidates.Count];
        for (var i = 0; i < candidates.Count; i++)
        {
            var blended = RetrievalMath.Blend(denseNorm[i], bm25Norm[i]);
            // The results boost is applied after blending, so it shifts ranks in the prerank pool
            // but not the normalized inputs.
            blendScores[i] = RetrievalMath.ApplyResultsBoost(blended, candidates[i].Chunk.Text, resultsQuery);
        }

        var prerank = Enumerable.Range(0, candidates.Count)
            .OrderByDescending(i => blendScores[i])
            .Take(Math.Min(PrerankPool, candidates.Count))
            .ToList();

        // The reranker returns indices local to this pool; prerank maps them back to candidate
        // indices.
        var passages = prerank.Select(i => candidates[i].Chunk.Text).ToList();
        var rerankIdx = await ai.RerankAsync(searchQuery, passages, topK, ct);
        // Rerank picks are listed first, then the whole prerank pool is appended and Distinct
        // keeps the first occurrence. Passages the reranker skipped still trail in blend order, so
        // a short rerank answer cannot leave the list under topK. An empty or null rerank result
        // keeps the pure blend order.
        var ranked = (rerankIdx is { Count: > 0 })
            ? rerankIdx.Select(localIdx => prerank[localIdx]).Concat(prerank).Distinct().ToList()
            : prerank;

        // The floor of 1 keeps at least one chunk even when topK is zero or negative.
        ranked = ranked.Take(Math.Max(topK, 1)).ToList();

        return intent.RoutingMode == RoutingMode.SectionFirst
            ? RouteSectionFirst(files, candidates, blendScores, ranked, intent, queryVector, queryTokens, resultsQuery, topK)
            : RouteChunkFirst(files, candidates, ranked, intent);
    }

    /// <summary>
    /// Chunk-first routing: walk the reranked order, expand each kept chunk out via
    /// <see cref="Expand"/>, dedup via the Deduper.
    /// </summary>
    private List<Emitted> RouteChunkFirst(
        IReadOnlyList<RetrievalFile> files,
        List<Candidate> candidates,
        List<int> ranked,
        QueryIntent intent)
    {
        var deduper = new Deduper();
        var emitted = new List<Emitted>();

        foreach (var candidateIdx in ranked)
        {
            var candidate = candidates[candidateIdx];
            if (deduper.IsCovered(candidate.FileIndex, candidate.Chunk.Position))
            {
                continue;
            }

            var file = files[candidate.FileIndex];
            var group = Expand(file, candidate, intent.ExpandCap, anchorAtTable: false);
            if (deduper.TryEmit(group))
            {
                emitted.Add(group);
            }
        }

        return emitted;
    }

    /// <summary>
    /// Section-first routing: instead of pulling reranked chunks first, surface the
    /// file's TOC, score sections against the query (BM25-on-title-and-summary + dense
    /// mean-of-chunks), and pull the best sections. Anchor inside each section on a
    /// table-like chunk for result queries, else on its first chunk. Then fill remaining
    /// slots with the reranked chunks the section path didn't cover — that way
    /// chunk-first content gets in even when the section taker missed it.
    /// </summary>
    private List<Emitted> RouteSectionFirst(
        IReadOnlyList<RetrievalFile> files,
        List<Candidate> candidates,
        double[] blendScores,
        List<int> ranked,
        QueryIntent intent,
        float[] queryVector,
        IReadOnlyList<string> queryTokens,
        bool resultsQuery,
        int topK)
    {
        var deduper = new Deduper();
        var emitted = new List<Emitted>();
        // Reserve about a third of topK for sections (at least 2, at most topK); the
        // rest stays available for chunk-first content.
        var sectionSlots = Math.Min(topK, Math.Max(2, (int)Math.Ceiling(topK / 3.0)));

        var sectionRanking = RankSections(files, candidates, queryVector, queryTokens);
        var sectionsTaken = 0;
        foreach (var (fileIdx, toc, score) in sectionRanking)
        {
            if (sectionsTaken >= sectionSlots)
            {
                break;
            }

            // Sections with a blended score of zero or below are skipped, not counted against
            // sectionSlots.
            if (score <= 0)
            {
                continue;
            }

            var file = files[fileIdx];
            var anchor = FindSectionAnchor(file, toc, resultsQuery);
            if (anchor is not { } a)
            {
                continue;
            }

            if (deduper.IsCovered(fileIdx, a.Chunk.Position))
            {
                continue;
            }

            // Only this path passes the section title, so chunk-first groups carry a null
            // SectionTitle.
            var group = Expand(file, a, intent.ExpandCap, anchorAtTable: resultsQuery, sectionTitle: toc.Title);
            if (deduper.TryEmit(group))
            {
                emitted.Add(group);
                sectionsTaken++;
            }
        }

        // Chunk-first fill: walk the reranked list and take whatever lands outside the
        // already-claimed sections, until either we hit topK or the rerank list is
        // exhausted. This is what keeps "tackle both, not preferentially one" true for
        // mixed queries where one part is body-prose and the other isn't.
        foreach (var candidateIdx in ranked)
        {
            // The chunk-fill stops at topK total, counting the section groups already emitted.
            if (emitted.Count >= topK)
            {
                break;
            }

            var candidate = candidates[candidateIdx];
            if (deduper.IsCovered(candidate.FileIndex, candidate.Chunk.Position))
            {
                continue;
            }

            var file = files[candidate.FileIndex];
            var group = Expand(file, candidate, intent.ExpandCap, anchorAtTable: false);
            if (deduper.TryEmit(group))
            {
                emitted.Add(group);
            }
        }

        return emitted;
    }

    /// <summary>
    /// Score every TOC entry across all files, returning them sorted by combined
    /// dense-on-mean-vector + BM25-on-title rank. Empty if no file has a TOC.
    /// </summary>
    private List<(int FileIndex, TocEntry Toc, double Score)> RankSections(
        IReadOnlyList<RetrievalFile> files,
        List<Candidate> candidates,
        float[] queryVector,
        IReadOnlyList<string> queryTokens)
    {
        var sections = new List<(int FileIndex, TocEntry Toc)>();
        foreach (var file in files)
        {
            foreach (var entry in file.Toc)
            {
                sections.Add((file.Index, entry));
            }
        }

        // With no TOC entries, the section pass emits nothing and the chunk-fill supplies all
        // results.
        if (sections.Count == 0)
        {
            return [];
        }

        // BM25 over section title + summary so "Hardware" / "Results" / "Limitations"
        // can hit a plain section even when the dense vector is mid-ground.
        var bm25Docs = sections
            .Select(s => Tokenizer.Tokenize($"{s.Toc.Title} {s.Toc.Summary}"))
            .ToList();
        var bm25 = new BM25Scorer(bm25Docs);
        var bm25Scores = bm25.ScoreAll(queryTokens);

        // Dense section vector = mean of the chunk embeddings in the section's
        // [FirstPosition, LastPosition] range. Cheap (no extra embed calls).
        var denseScores = new double[sections.Count];
        for (var i = 0; i < sections.Count; i++)
        {
            var (fileIdx, toc) = sections[i];
            var file = files[fileIdx];
            denseScores[i] = EmbeddingMath.Cosine(queryVector, SectionMeanVector(file, toc));
        }

        var denseNorm = RetrievalMath.MinMaxNormalize(denseScores);
        var bm25Norm = RetrievalMath.MinMaxNormalize(bm25Scores);

        var combined = new List<(int FileIndex, TocEntry Toc, double Score)>();
        for (var i = 0; i < sections.Count; i++)
        {
            var blended = RetrievalMath.Blend(denseNorm[i], bm25Norm[i]);
            combined.Add((sections[i].FileIndex, sections[i].Toc, blended));
        }

        return combined.OrderByDescending(x => x.Score).ToList();
    }

    private static float[] SectionMeanVector(RetrievalFile file, TocEntry toc)
    {
        var inSection = file.Chunks
            .Where(c => c.Position >= toc.FirstPosition && c.Position <= toc.LastPosition)
            .Select(c => EmbeddingMath.Unpack(c.Embedding))
            .Where(v => v.Length > 0)
            .ToList();

        if (inSection.Count == 0)
        {
            return [];
        }

        var dim = inSection[0].Length;
        var sum = new float[dim];
        foreach (var v in inSection)
        {
            // The first vector sets the dimension; longer vectors are truncated and shorter ones
            // add only their own length. The division still uses the full count.
            for (var i = 0; i < dim && i < v.Length; i++)
            {
                sum[i] += v[i];
            }
        }

        for (var i = 0; i < dim; i++)
        {
            sum[i] /= inSection.Count;
        }

        return sum;
    }

    /// <summary>
    /// Pick the anchor chunk inside a section: prefer a chunk that looks like a table
    /// on result queries, else the first chunk in the section. Returns null if the
    /// section has no chunks.
    /// </summary>
    private static Candidate? FindSectionAnchor(RetrievalFile file, TocEntry toc, bool resultsQuery)
    {
        var inSection = file.Chunks
            .Where(c => c.Position >= toc.FirstPosition && c.Position <= toc.LastPosition)
            .OrderBy(c => c.Position)
            .ToList();

        if (inSection.Count == 0)
        {
            return null;
        }

        NotebookChunk anchor = inSection[0];
        if (resultsQuery)
        {
            // The table anchor is the earliest chunk containing "Table:" or with a digit ratio of
            // at least 0.06. Otherwise the first chunk in position order is the anchor.
            var table = inSection.FirstOrDefault(c =>
                c.Text.Contains("Table:", StringComparison.Ordinal) ||
                RetrievalMath.DigitRatio(c.Text) >= RetrievalMath.NumberDenseThreshold);
            if (table is not null)
            {
                anchor = table;
            }
        }

        return new Candidate(file.Index, file.FileName, anchor);
    }

    /// <summary>
    /// Growing-window expansion within the anchor's section: add chunks after the
    /// anchor first, then before it once the section's tail is exhausted, until the
    /// packed text would exceed <paramref name="expandCap"/>.
    /// </summary>
    private static Emitted Expand(RetrievalFile file, Candidate anchor, int expandCap, bool anchorAtTable, string? sectionTitle = null)
    {
        var sameSection = file.Chunks
            .Where(c => c.SectionKey == anchor.Chunk.SectionKey)
            .OrderBy(c => c.Position)
            .ToList();
        // A section with no matching chunks still yields the anchor alone. The same fallback
        // applies if the anchor position is not in the list (index 0).
        if (sameSection.Count == 0)
        {
            sameSection = [anchor.Chunk];
        }

        var anchorIdx = sameSection.FindIndex(c => c.Position == anchor.Chunk.Position);
        if (anchorIdx < 0)
        {
            anchorIdx = 0;
        }

        var packed = new List<NotebookChunk> { sameSection[anchorIdx] };
        var totalLen = sameSection[anchorIdx].Text.Length;
        var left = anchorIdx - 1;
        var right = anchorIdx + 1;
        // Each pass adds one chunk or breaks. The first chunk that would exceed the cap ends
        // expansion in both directions, so a long trailing chunk also blocks the earlier chunks.
        while (left >= 0 || right < sameSection.Count)
        {
            // Extend forward while possible, then backward — biases the model
            // toward material that comes after the anchor.
            if (right < sameSection.Count)
            {
                // The + 2 accounts for the "\n\n" separator used when the packed chunks are
                // joined. The anchor itself is always kept, even if it alone exceeds expandCap.
                var add = sameSection[right].Text.Length + 2;
                if (totalLen + add > expandCap)
                {
                    break;
                }
                packed.Add(sameSection[right]); totalLen += add; right++;
            }
            else if (left >= 0)
            {
                var add = sameSection[left].Text.Length + 2;
                if (totalLen + add > expandCap)
                {
                    break;
                }
                packed.Add(sameSection[left]); totalLen += add; left--;
            }
        }

        // Chunks were packed as anchor, then after, then before; sorting restores document order
        // so StartPos/EndPos are the true span ends.
        packed = packed.OrderBy(c => c.Position).ToList();
        var text = string.Join("\n\n", packed.Select(c => c.Text));
        var hasTable = packed.Any(c => c.Text.Contains("Table:", StringComparison.Ordinal));
        return new Emitted(
            FileIndex: file.Index,
            FileName: file.FileName,
            Text: text,
            StartPos: packed[0].Position,
            EndPos: packed[^1].Position,
            SectionKey: anchor.Chunk.SectionKey,
            SectionTitle: sectionTitle,
            IsTable: hasTable,
            AnchorPosition: anchor.Chunk.Position,
            Snippet: Snippet(anchor.Chunk.Text));
    }

    private static RetrievalResult Number(List<Emitted> emitted, int totalChunks, int fileCount)
    {
        var contextChunks = new List<ChatContextChunk>();
        var sources = new List<ChatSource>();
        for (var i = 0; i < emitted.Count; i++)
        {
            // Citation indices are 1-based and follow emitted order, which is the order the model
            // sees.
            var idx = i + 1;
            var e = emitted[i];
            contextChunks.Add(new ChatContextChunk
            {
                CitationIndex = idx,
                FileName = e.FileName,
                Text = e.Text,
                SectionTitle = e.SectionTitle,
                IsTable = e.IsTable,
            });
            sources.Add(new ChatSource
            {
                Index = idx,
                FileName = e.FileName,
                ChunkPosition = e.AnchorPosition,
                Snippet = e.Snippet,
                FullText = e.Text,
                SectionTitle = e.SectionTitle,
                IsTable = e.IsTable,
            });
        }

        return new RetrievalResult
        {
            Chunks = contextChunks,
            Sources = sources,
            Summary = $"Searched {totalChunks} chunks · {fileCount} files",
        };
    }

    private RetrievalResult BuildFullTextFallback(IReadOnlyList<RetrievalFile> files)
    {
        // Fallback for when no chunks are available yet (e.g. just-uploaded notebook).
        // Cheap, no LLM calls — just dumps each file's extracted text up to a per-file
        // character cap.
        const int perFileCap = 6_000;
        var contextChunks = new List<ChatContextChunk>();
        var sources = new List<ChatSource>();
        var idx = 1;
        // Files with blank extracted text get no citation, so idx stays contiguous over the files
        // that remain.
        foreach (var file in files.Where(f => !string.IsNullOrWhiteSpace(f.ExtractedText)))
        {
            // Anything past the first 6,000 characters of a file is dropped.
            var text = file.ExtractedText.Length > perFileCap
                ? file.ExtractedText[..perFileCap]
                : file.ExtractedText;
            contextChunks.Add(new ChatContextChunk
            {
                CitationIndex = idx,
                FileName = file.FileName,
                Text = text,
            });
            sources.Add(new ChatSource
            {
                Index = idx,
                FileName = file.FileName,
                ChunkPosition = 0,
                Snippet = Snippet(text),
                FullText = text,
            });
            idx++;
        }
        return new RetrievalResult
        {
            Chunks = contextChunks,
            Sources = sources,
            Summary = $"Searched 0 chunks · {files.Count} files",
        };
    }

    private static List<Candidate> Flatten(IReadOnlyList<RetrievalFile> files)
    {
        var list = new List<Candidate>();
        foreach (var file in files)
        {
            // Chunks are ordered by position within each file. Candidate indices are then stable
            // across every pass over the same candidates list.
            foreach (var c in file.Chunks.OrderBy(c => c.Position))
            {
                list.Add(new Candidate(file.Index, file.FileName, c));
            }
        }

        return list;
    }

    /// <summary>
    /// Snippet cut at 200 characters.
    /// </summary>
    private static string Snippet(string text) => text.Length > 200 ? text[..200] : text;

    private readonly record struct Candidate(int FileIndex, string FileName, NotebookChunk Chunk);

    private sealed record Emitted(
        int FileIndex,
        string FileName,
        string Text,
        int StartPos,
        int EndPos,
        string? SectionKey,
        string? SectionTitle,
        bool IsTable,
        int AnchorPosition,
        string Snippet);

    /// <summary>
    /// Tracks which positional ranges of each file have already been emitted, plus
    /// which section keys have been emitted, so a later candidate hitting the same
    /// material is skipped.
    ///
    /// Two-tier:
    ///   - position dedup: a candidate is covered when its position falls inside a
    ///     prior emitted group's span.
    ///   - section dedup: a group whose non-empty section key was already emitted for
    ///     the same file is rejected.
    /// </summary>
    private sealed class Deduper
    {
        private readonly HashSet<string> _sections = new();
        private readonly Dictionary<int, List<(int Start, int End)>> _ranges = new();

        public bool IsCovered(int fileIndex, int position)
        {
            if (!_ranges.TryGetValue(fileIndex, out var ranges))
            {
                return false;
            }

            // A linear scan over all spans of the file; spans are inclusive at both ends, matching
            // StartPos/EndPos from Expand.
            return ranges.Any(r => position >= r.Start && position <= r.End);
        }

        public bool TryEmit(Emitted e)
        {
            if (e.SectionKey is not null)
            {
                var key = $"{e.FileIndex}:{e.SectionKey}";
                // Add runs before the length test, so an empty key is still recorded but never
                // causes a rejection. Only a repeated non-empty key for the same file returns
                // false, and that happens before the range is recorded.
                if (!_sections.Add(key) && e.SectionKey.Length > 0)
                {
                    return false;
                }
            }

            if (!_ranges.TryGetValue(e.FileIndex, out var ranges))
            {
                _ranges[e.FileIndex] = ranges = [];
            }

            ranges.Add((e.StartPos, e.EndPos));
            return true;
        }
    }
}
