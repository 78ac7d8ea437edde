/*
 * Registers the core services in one call and offers a startup helper that applies database
 * migrations. AddLearningUtilsCore builds an AppSettings, lets the caller adjust it, creates the
 * data folder, and copies the values into the options system so later services see the same
 * folder, language and Llama settings. The llama-server host, providers and provider factory are
 * singletons shared for the app's life, while the database context and most per-request services
 * are transient. EnsureDatabaseAsync works on the built service provider rather than the
 * collection.
 */
using System;
using System.Net.Http;
using LearningUtils.Core.AI;
using LearningUtils.Core.Configuration;
using LearningUtils.Core.Embeddings;
using LearningUtils.Core.Models;
using LearningUtils.Core.Persistence;
using LearningUtils.Core.AI.Server;
using LearningUtils.Core.Ingestion;
using LearningUtils.Core.Ingestion.Extractors;
using LearningUtils.Core.Retrieval;
using LearningUtils.Core.Artifacts;
using LearningUtils.Core.Citations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LearningUtils.Core.DependencyInjection;

public static class CoreServiceCollectionExtensions
{
    public static IServiceCollection AddLearningUtilsCore(
        this IServiceCollection services,
        Action<AppSettings>? configure = null)
    {
        var settings = new AppSettings();
        configure?.Invoke(settings);
        // Created here, before any context opens the SQLite file inside it.
        System.IO.Directory.CreateDirectory(settings.DataFolder);

        services.Configure<AppSettings>(o =>
        {
            o.DataFolder = settings.DataFolder;
            o.PreferredLanguage = settings.PreferredLanguage;
            // Assigns the same LlamaSettings object, not a copy, so the configured settings and
            // the options share one instance; DatabasePath follows from DataFolder.
            o.Llama = settings.Llama;
        });

        // With a transient context each resolution gets its own context instance, while its
        // options are built once per scope.
        services.AddDbContext<LearningUtilsDbContext>(o =>
            o.UseSqlite($"Data Source={settings.DatabasePath}"),
            contextLifetime: ServiceLifetime.Transient,
            optionsLifetime: ServiceLifetime.Scoped);

        services.AddTransient<NotebookRepository>();
        services.AddTransient<DatabaseBackupService>();

        // ---- AI runtime: shared llama-server host and providers for the app's life.
        services.AddSingleton<LlamaServerBinary>(sp => new LlamaServerBinary(
            new HttpClient(),
            sp.GetRequiredService<ILogger<LlamaServerBinary>>()));
        services.AddSingleton<LlamaServerHost>();
        services.AddSingleton<LlamaServerProvider>(sp => new LlamaServerProvider(
            sp.GetRequiredService<LlamaServerHost>(),
            new HttpClient(),
            sp.GetRequiredService<IOptions<AppSettings>>(),
            sp.GetRequiredService<ILogger<LlamaServerProvider>>()));
        services.AddSingleton<LlamaServerEmbeddingProvider>(sp => new LlamaServerEmbeddingProvider(
            sp.GetRequiredService<LlamaServerHost>(),
            new HttpClient(),
            sp.GetRequiredService<IOptions<AppSettings>>(),
            sp.GetRequiredService<ILogger<LlamaServerEmbeddingProvider>>()));
        services.AddSingleton<ProviderFactory>();
        // Both factory interfaces resolve to the single ProviderFactory instance.
        services.AddSingleton<IAIProviderFactory>(sp => sp.GetRequiredService<ProviderFactory>());
        services.AddSingleton<IEmbeddingProviderFactory>(sp => sp.GetRequiredService<ProviderFactory>());
        // Create runs once, on first resolution; later requests get that same provider for the
        // container's life.
        services.AddSingleton<IAIProvider>(sp => sp.GetRequiredService<IAIProviderFactory>().Create());
        services.AddSingleton<IEmbeddingProvider>(sp => sp.GetRequiredService<IEmbeddingProviderFactory>().Create());

        // ---- Ingestion
        services.AddSingleton<TextChunker>();
        services.AddSingleton<IOcrEngine, NullOcrEngine>();
        services.AddSingleton<IJsPageFetcher, NullJsPageFetcher>();
        // Several ITextExtractor registrations: injecting IEnumerable<ITextExtractor> yields all
        // five, while a single ITextExtractor resolves to the last, TxtReader.
        services.AddSingleton<ITextExtractor, PdfExtractor>();
        services.AddSingleton<ITextExtractor, DocxReader>();
        services.AddSingleton<ITextExtractor, PptxReader>();
        services.AddSingleton<ITextExtractor, RtfReader>();
        services.AddSingleton<ITextExtractor, TxtReader>();
        services.AddSingleton<PdfExtractor>();
        services.AddSingleton<DocumentExtractionService>();
        services.AddHttpClient<WebContentFetcher>();
        services.AddTransient<IngestionService>();
        services.AddTransient<TocService>();
        services.AddTransient<TableTitleService>();
        services.AddTransient<EnrichmentService>();

        // ---- AI services / retrieval / artifacts
        services.AddSingleton<AIService>();
        services.AddTransient<NotebookRetrieval>();
        services.AddTransient<ChatService>();
        services.AddSingleton<TransformationService>();
        services.AddSingleton<ArtifactService>();
        services.AddTransient<ArtifactJobRunner>();
        services.AddHttpClient<ModelDownloadService>();

        // ---- Citations
        services.AddHttpClient<CitationService>();
        services.AddSingleton<CitationGenerationService>();

        return services;
    }

    public static async Task EnsureDatabaseAsync(this IServiceProvider services, CancellationToken ct = default)
    {
        // The scope owns the transient context, so it is disposed when the scope ends.
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LearningUtilsDbContext>();
        // Applies any pending EF Core migrations, creating the database file if it does not exist
        // yet.
        await db.Database.MigrateAsync(ct);
    }
}
