using System.Windows;
using LearningUtils.Controls;
using LearningUtils.Controls.Mindmap;
using LearningUtils.Core.AI.Server;
using LearningUtils.Core.Configuration;
using LearningUtils.Core.DependencyInjection;
using LearningUtils.Core.Embeddings;
using LearningUtils.Core.Persistence;
using LearningUtils.ViewModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LearningUtils;

public partial class App : Application
{
    /// <summary>
    /// Null until OnStartup builds the host. Reading Services before then throws.
    /// </summary>
    private IHost? _host;

    public IServiceProvider Services => _host!.Services;

    protected override async void OnStartup(StartupEventArgs e)
    {
        try
        {
            // Velopack's install and update hooks run (and exit) here, before anything else starts.
            Velopack.VelopackApp.Build().Run();
            base.OnStartup(e);
            // Marking the exception handled keeps the app running after an unhandled UI-thread
            // error.
            DispatcherUnhandledException += (_, args) =>
            {
                MessageBox.Show(args.Exception.Message, "LearningUtils — unexpected error", MessageBoxButton.OK, MessageBoxImage.Error);
                args.Handled = true;
            };

            // Before the host is built: the host's services are the first
            // things that open the database, so they must not exist yet.
            DataFolderMigration.MigrateFromLegacyLocation();

            // A requested restore copies files over the live database, so it
            // can only run before anything here opens one.
            DatabaseBackupService.ApplyPendingRestore(AppSettings.DefaultDataFolder());

            _host = Host.CreateDefaultBuilder()
                .ConfigureServices((context, services) =>
                {
                    services.AddLearningUtilsCore(settings =>
                    {
                        // Machine config (appsettings.json) seeds the Llama section; a
                        // PreferredLanguage entry in the configuration overrides the language.
                        context.Configuration.GetSection("Llama").Bind(settings.Llama);
                        var savedLanguage = context.Configuration["PreferredLanguage"];
                        if (!string.IsNullOrWhiteSpace(savedLanguage))
                            settings.PreferredLanguage = savedLanguage;

                        // Preferences the user saved from Settings win over everything above.
                        var preferences = UserPreferencesStore.Load(settings.DataFolder);
                        if (!string.IsNullOrWhiteSpace(preferences.PreferredLanguage))
                            settings.PreferredLanguage = preferences.PreferredLanguage;

                        // Models picked in Settings override the configured ones.
                        var userModels = UserModelSettingsStore.Load(settings.DataFolder);
                        if (!string.IsNullOrWhiteSpace(userModels.ChatModelPath))
                            settings.Llama.ModelPath = userModels.ChatModelPath;
                        if (!string.IsNullOrWhiteSpace(userModels.EmbeddingModelPath))
                            settings.Llama.EmbeddingModelPath = userModels.EmbeddingModelPath;
                        if (!string.IsNullOrWhiteSpace(userModels.EmbeddingPoolingType))
                            settings.Llama.EmbeddingPoolingType = userModels.EmbeddingPoolingType;
                        // Pattern match on the nullable value, so a saved false still overrides
                        // the configured value and only an unset entry is ignored.
                        if (userModels.UseE5Prefixes is { } useE5Prefixes)
                            settings.Llama.UseE5Prefixes = useE5Prefixes;
                        if (userModels.GpuLayerCount is { } gpuLayerCount)
                            settings.Llama.GpuLayerCount = gpuLayerCount;
                        if (!string.IsNullOrWhiteSpace(userModels.ChatFormat))
                            settings.Llama.ChatFormat = userModels.ChatFormat;
                        if (userModels.EnableThinking is { } enableThinking)
                            settings.Llama.EnableThinking = enableThinking;
                        // Zero or negative sizes are ignored rather than cast to uint, where a
                        // negative would wrap to a huge value.
                        if (userModels.ContextSize is { } contextSize && contextSize > 0)
                            settings.Llama.ContextSize = (uint)contextSize;
                    });

                    services.AddSingleton<Wpf.Ui.ISnackbarService, Wpf.Ui.SnackbarService>();
                    services.AddSingleton<LearningUtils.Services.AppNavigation>();
                    // Singleton so the chat state outlives each chat page.
                    services.AddSingleton<ChatViewModel>();

                    services.AddTransient<ModelsViewModel>();
                    services.AddTransient<OnboardingViewModel>();
                    services.AddTransient<NotebookListViewModel>();
                    services.AddTransient<NotebookDetailViewModel>();
                    services.AddTransient<SettingsViewModel>();
                    services.AddTransient<CitationsViewModel>();

                    services.AddTransient<LearningUtils.Pages.NotebookListPage>();
                    services.AddTransient<LearningUtils.Pages.NotebookDetailPage>();
                    services.AddTransient<LearningUtils.Pages.SettingsPage>();
                    services.AddTransient<LearningUtils.Pages.CitationsPage>();

                    services.AddTransient<SettingsWindow>();
                    services.AddSingleton<MainWindow>();
                })
                .ConfigureLogging(b => b.AddDebug())
                .Build();

            await _host.StartAsync();
            // Runs before any window is created, so pages never open against a missing schema.
            await Services.EnsureDatabaseAsync();

            var dataFolder = Services.GetRequiredService<IOptions<AppSettings>>().Value.DataFolder;
            if (!UserPreferencesStore.Load(dataFolder).OnboardingCompleted)
            {
                // No main window exists yet, so closing the onboarding dialog
                // must not end the application on its own.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                var onboarding = new OnboardingWindow(Services.GetRequiredService<OnboardingViewModel>());
                Wpf.Ui.Appearance.SystemThemeWatcher.Watch(onboarding, Wpf.Ui.Controls.WindowBackdropType.Mica);
                onboarding.ShowDialog();
            }

            var mainWindow = Services.GetRequiredService<MainWindow>();
            Wpf.Ui.Appearance.SystemThemeWatcher.Watch(mainWindow, Wpf.Ui.Controls.WindowBackdropType.Mica);
            MainWindow = mainWindow;
            mainWindow.Show();
            // Restored only after the main window is shown, so from here on closing the main
            // window ends the app.
            ShutdownMode = ShutdownMode.OnLastWindowClose;

            // Fire-and-forget warm-up of the markdown view.
            MarkdownMathView.PrewarmAsync();

            // Before the mindmap's first render reads them — see MindmapPalette.
            MindmapPalette.RestoreFrom(UserPreferencesStore.Load(dataFolder).MindmapPalette);
            MindmapPalette.Persist = kind =>
            {
                // Reloads from disk on each change so preferences saved elsewhere since startup
                // are not overwritten with stale values.
                var prefs = UserPreferencesStore.Load(dataFolder);
                prefs.MindmapPalette = kind.ToString();
                UserPreferencesStore.Save(dataFolder, prefs);
            };

            // Started (not awaited) after the main window is shown, so a slow
            // model start doesn't keep the window from appearing. Each provider
            // initializes independently.
            var llm = Services.GetRequiredService<LlamaServerProvider>();
            var embedder = Services.GetRequiredService<LlamaServerEmbeddingProvider>();
            // Failures are discarded here, leaving that provider uninitialized without affecting
            // the other provider or the UI.
            _ = Task.Run(async () => { try { await llm.InitializeAsync(); } catch { } });
            _ = Task.Run(async () => { try { await embedder.InitializeAsync(); } catch { } });

            // Without an Update:FeedUrl entry the check returns without contacting any feed.
            var feedUrl = Services.GetService<Microsoft.Extensions.Configuration.IConfiguration>()?["Update:FeedUrl"];
            _ = Task.Run(() => CheckForUpdatesAsync(feedUrl));
        }
        catch (Exception ex)
        {
            // OnStartup is `async void`, so an exception here (e.g. a restore
            // failing to copy files) would otherwise end the process with no
            // visible explanation.
            MessageBox.Show(ex.Message, "LearningUtils — startup error", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1 marks a failed start.
            Shutdown(1);
        }
    }

    /// <summary>
    /// Silent by design: an available update is downloaded while the app runs
    /// and applied after it exits. A failed check (offline, feed unreachable)
    /// is treated like "no update" and the running version keeps working.
    /// </summary>
    private static async Task CheckForUpdatesAsync(string? feedUrl)
    {
        // Packaged runs never self-update through this path.
        if (PackagedRuntime.IsPackaged)
            return;

        if (string.IsNullOrWhiteSpace(feedUrl))
            return;

        try
        {
            var mgr = new Velopack.UpdateManager(feedUrl);
            if (!mgr.IsInstalled)
                return; // launched straight out of a build folder — nothing to update
            var updates = await mgr.CheckForUpdatesAsync();
            // Null means no newer release is on the feed.
            if (updates == null)
                return;
            await mgr.DownloadUpdatesAsync(updates);
            mgr.WaitExitThenApplyUpdates(updates);
        }
        catch
        {
            // A failed update must never affect the version already running.
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_host != null)
        {
            // The host is stopped and disposed before the base exit handling runs. The stop is
            // waited for, not awaited: the dispatcher is shutting down and would never resume an
            // await. It runs off the UI thread so nothing in it can wait for the dispatcher.
            Task.Run(() => _host.StopAsync()).GetAwaiter().GetResult();
            _host.Dispose();
        }

        base.OnExit(e);
    }
}
