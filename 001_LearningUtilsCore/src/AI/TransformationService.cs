using LearningUtils.Core.Configuration;
using Microsoft.Extensions.Options;

namespace LearningUtils.Core.AI;

public class TransformationService
{
    public TransformationService(IAIProvider provider, IOptions<AppSettings> options) { }

    public Task<string> TranslateAsync(string text, string targetLanguage, Action<double>? onProgress = null, CancellationToken ct = default) =>
        throw new NotImplementedException("Artifacts and transformations: mind map, infographic, quiz, summary; translate, rewrite, reformat");
    public Task<string> RewriteAsync(string text, string language, string? style = null, Action<double>? onProgress = null, CancellationToken ct = default) =>
        throw new NotImplementedException("Artifacts and transformations: mind map, infographic, quiz, summary; translate, rewrite, reformat");
    public Task<string> ReformatAsync(string text, string language, IReadOnlyList<string> formats, bool addHeadings = false, bool boldKeyTerms = false,
        bool addToc = false, Action<double>? onProgress = null, CancellationToken ct = default) =>
        throw new NotImplementedException("Artifacts and transformations: mind map, infographic, quiz, summary; translate, rewrite, reformat");
}
