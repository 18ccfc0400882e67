using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelveNor.Core.Data;
using PelveNor.Core.Integration;
using PelveNor.Core.Services;
using PelveNor.Core.Tagging;
using PelveNor.Licensing.Client;
using PelveNor.Desktop.Locale;
using PelveNor.Desktop.Services;

namespace PelveNor.Desktop;

public partial class App : Application
{
    private ServiceProvider? _serviceProvider;

    /// <summary>
    /// Shared by crash logging and startup; WriteCrashLog recreates the directory in case it was
    /// removed while running.
    /// </summary>
    private static readonly string CrashLogDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PelveNor", "logs");

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Global exception handlers — catch everything before it silently kills the app
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        // Ensure log directory exists
        Directory.CreateDirectory(CrashLogDir);

        // Auto-blur focusable elements when clicking on non-focusable areas.
        EventManager.RegisterClassHandler(typeof(Window),
            UIElement.PreviewMouseDownEvent,
            new MouseButtonEventHandler(OnAnyWindowPreviewMouseDown));

        // Initialize locale from settings
        var earlySettings = new SettingsService();
        earlySettings.Load();
        // A separate SettingsService is loaded here because the language has to be set before any
        // window or DI-built service is created.
        var savedLang = earlySettings.Get("Language", "en");
        LocaleManager.Instance.SetLanguage(savedLang);

        var services = new ServiceCollection();
        ConfigureServices(services);
        _serviceProvider = services.BuildServiceProvider();

        // Apply pending database migrations
        var dbContext = _serviceProvider.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
        // The context is created outside the try, so a failure in CreateDbContext has nothing to
        // dispose; once created it is always disposed, even if migration throws.
        try
        {
            // Migrations run before any service that touches the database is started, so the
            // tagging queue and import path see the current schema.
            await dbContext.Database.MigrateAsync();
        }
        finally
        {
            await dbContext.DisposeAsync();
        }

        // Clean up old full-resolution video frame cache
        MovImportService.ClearFullResolutionCache();

        // Start the tagging queue and Photoshop bridge
        _serviceProvider.GetRequiredService<TaggingQueue>().Start();
        _serviceProvider.GetRequiredService<PhotoshopBridgeService>().Start();

        // Watch the auto-import folders. Not awaited: the first database read must not hold up
        // the window, and a failure only means no auto-import this session (it is logged as an
        // unobserved task exception).
        _ = _serviceProvider.GetRequiredService<WatcherService>().StartAutoImportAsync();

        // Start the local API server
        var localApi = _serviceProvider.GetRequiredService<LocalApiService>();
        localApi.Start();

        var mainWindow = _serviceProvider.GetRequiredService<MainWindow>();
        mainWindow.Show();

        // The window is shown before InitializeAsync is awaited, so the UI appears while the
        // library loads. The cast assumes the DataContext set in ConfigureServices; a different
        // DataContext type throws here.
        await ((Desktop.ViewModels.MainViewModel)mainWindow.DataContext).InitializeAsync();
    }

    private static void OnAnyWindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Window window)
            return;

        // --- Blur focusable elements on outside click ---
        // Only act when something IS focused and it's a text input
        var focused = Keyboard.FocusedElement;
        // Only text-entry controls are blurred; focus on buttons or other controls is left alone.
        if (focused is not (TextBox or ComboBox or PasswordBox or RichTextBox))
            return;

        var source = e.OriginalSource as DependencyObject;
        if (source == null) return;

        // Walk up to see if we clicked on a focusable element
        // A Run or Hyperlink inside text is not a Visual, and VisualTreeHelper throws on it; the
        // logical tree leads from it to its TextBlock.
        for (var current = source; current != null;
             current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
        {
            if (current is TextBox or ComboBox or PasswordBox or RichTextBox)
                return; // User is interacting with a focusable element — let normal flow handle it
        }

        // Clicked on something non-focusable — clear the focused element.
        FocusManager.SetFocusedElement(window, window);
        Keyboard.ClearFocus();
    }
    // ---------------------------------------------------------------
    // Global crash handlers — log + display before the process dies
    // ---------------------------------------------------------------

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking the exception handled keeps the app running after any UI-thread exception, so
        // the state afterwards may be inconsistent; the dialog text warns the user to restart.
        e.Handled = true; // Prevent WPF from terminating the app
        var logPath = WriteCrashLog(e.Exception, "UI_THREAD");
        ShowCrashDialog(e.Exception, logPath);
    }

    private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
        {
            var logPath = WriteCrashLog(ex, "APPDOMAIN");

            // Try to show dialog — may not work if dispatcher is already dead
            if (e.IsTerminating)
            {
                try
                {
                    MessageBox.Show(
                        $"PelveNor crashed unexpectedly.\n\n" +
                        $"{ex.GetType().Name}: {ex.Message}\n\n" +
                        $"Crash log saved to:\n{logPath}",
                        "Fatal Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                catch { /* Dispatcher already dead */ }
            }
        }
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        // Marking the exception observed stops it from escalating; it is logged but never shown to
        // the user.
        e.SetObserved(); // Prevent process death from unobserved task exceptions
        WriteCrashLog(e.Exception, "ASYNC_TASK");
    }

    private static string WriteCrashLog(Exception ex, string source)
    {
        try
        {
            Directory.CreateDirectory(CrashLogDir);
            // The file name has one-second resolution, so two crashes from the same source within
            // a second share a name and the later one overwrites the earlier.
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            var filename = $"crash_{source}_{timestamp}.log";
            var path = Path.Combine(CrashLogDir, filename);

            var builder = new StringBuilder();
            builder.AppendLine($"PelveNor Crash Report");
            builder.AppendLine($"========================");
            builder.AppendLine($"Time:    {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
            builder.AppendLine($"Source:  {source}");
            builder.AppendLine($"Version: {AppInfo.Version}");
            builder.AppendLine($"OS:      {Environment.OSVersion}");
            builder.AppendLine($"Runtime: {Environment.Version}");
            builder.AppendLine($"Memory:  {GC.GetTotalMemory(false) / 1024 / 1024} MB managed");
            builder.AppendLine();
            builder.AppendLine($"Exception");
            builder.AppendLine($"---------");
            builder.AppendLine($"Type:    {ex.GetType().FullName}");
            builder.AppendLine($"Message: {ex.Message}");
            builder.AppendLine();
            builder.AppendLine($"Stack Trace");
            builder.AppendLine($"-----------");
            builder.AppendLine(ex.StackTrace);
            builder.Append(FormatInnerExceptions(ex));

            File.WriteAllText(path, builder.ToString());

            // Clean old crash logs (keep last 20)
            CleanOldLogs();

            return path;
        }
        catch
        {
            // Returned in place of a path so the dialogs can still show a message; callers never
            // see an exception from logging.
            return "(failed to write crash log)";
        }
    }

    private static string FormatInnerExceptions(Exception ex)
    {
        var inner = ex.InnerException;
        if (inner == null)
            return "";

        var builder = new StringBuilder();

        // Write inner exceptions recursively
        var depth = 0;
        // Following the InnerException chain stops after five levels, e.g. a chain seven deep
        // writes entries [0] to [4] only.
        while (inner != null && depth < 5)
        {
            builder.AppendLine();
            builder.AppendLine($"Inner Exception [{depth}]");
            builder.AppendLine($"Type:    {inner.GetType().FullName}");
            builder.AppendLine($"Message: {inner.Message}");
            builder.AppendLine($"Stack:   {inner.StackTrace}");
            inner = inner.InnerException;
            depth++;
        }

        // Aggregate exceptions contain multiple inner exceptions
        if (ex is AggregateException aggEx)
        {
            foreach (var innerEx in aggEx.InnerExceptions)
            {
                builder.AppendLine();
                builder.AppendLine($"Aggregate Inner: {innerEx.GetType().FullName}: {innerEx.Message}");
                builder.AppendLine($"Stack: {innerEx.StackTrace}");
            }
        }

        return builder.ToString();
    }

    private static void CleanOldLogs()
    {
        try
        {
            // Files are ranked by last write time, newest first; everything after the newest 20 is
            // deleted. Any I/O failure is swallowed so cleanup can never turn a crash log into a
            // second crash.
            var files = Directory.GetFiles(CrashLogDir, "crash_*.log")
                .OrderByDescending(f => File.GetLastWriteTimeUtc(f))
                .Skip(20);

            foreach (var old in files)
            {
                // A file that cannot be deleted, for example one still open, is skipped rather
                // than ending the cleanup.
                try { File.Delete(old); } catch { }
            }
        }
        catch { }
    }

    private void ShowCrashDialog(Exception ex, string logPath)
    {
        try
        {
            var mainWindow = MainWindow;
            // The dialog needs a loaded owner window, so exceptions raised before the main window
            // loads are logged but not shown.
            if (mainWindow != null && mainWindow.IsLoaded)
            {
                Desktop.Dialogs.ConfirmDialog.Error(mainWindow,
                    "Something went wrong",
                    $"{ex.GetType().Name}: {ex.Message}\n\n" +
                    $"Crash log saved to:\n{logPath}\n\n" +
                    "The app will try to continue, but you may want to restart.");
            }
        }
        catch { /* If dialog fails, don't crash in the exception handler */ }
    }

    private static void ConfigureServices(IServiceCollection services)
    {
        var dbPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelveNor", "library.db");
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);

        services.AddDbContextFactory<AppDbContext>(options =>
        {
            options.UseSqlite($"Data Source={dbPath}");
        });

        // Settings
        var settingsService = new SettingsService();
        // This instance is loaded once and registered as the single SettingsService; the resolvers
        // below read it lazily so later setting changes are picked up.
        settingsService.Load();
        services.AddSingleton(settingsService);

        // Licensing
        var licenseService = new LicenseService();
        licenseService.LoadSavedLicense();
        services.AddSingleton<ILicenseService>(licenseService);

        // Thumbnail & perceptual hash
        services.AddSingleton<IThumbnailService, ThumbnailService>();
        services.AddSingleton<IPerceptualHashService, PerceptualHashService>();
        services.AddSingleton<IDuplicateDetectionService, DuplicateDetectionService>();

        // Tagging — one logger shared through DI, enabled by the Debug setting.
        var taggingDebugEnabled = settingsService.Get("Debug", false);
        services.AddSingleton(new TaggingLogger(taggingDebugEnabled));
        services.AddSingleton(sp => new ClipModelManager(
            () => sp.GetRequiredService<SettingsService>().Get("ClipModel", "vit-b-32")));
        services.AddSingleton<FfmpegManager>();
        services.AddSingleton<MovImportService>();
        services.AddSingleton<KeywordTagger>();
        services.AddSingleton<ColorAnalysisTagger>();
        services.AddSingleton<ClipTaggerService>();
        services.AddSingleton<ExemplarTagger>();
        services.AddSingleton<IAutoTaggerService, AutoTaggerService>();
        services.AddSingleton<TaggingQueue>();
        services.AddSingleton<EmbeddingSearchService>();

        // Photoshop panel bridge
        var photoshopBridge = new PhotoshopBridgeService(
            settingsService.Get("PhotoshopBridgePort", PhotoshopBridgeService.DefaultPort));
        services.AddSingleton<IPhotoshopBridge>(photoshopBridge);
        // The same instance is registered under the interface and the concrete type so that both
        // resolve to one bridge; Start and Dispose act on it through the concrete type.
        services.AddSingleton(photoshopBridge);

        // Update checker
        services.AddSingleton<UpdateService>();

        // Extension pairing tokens
        services.AddSingleton<ExtensionTokenService>();

        // Extension import path
        services.AddSingleton(sp => new ExtensionImportService(
            sp.GetRequiredService<IDbContextFactory<AppDbContext>>(),
            sp.GetRequiredService<IThumbnailService>(),
            sp.GetRequiredService<TaggingQueue>(),
            sp.GetRequiredService<MovImportService>(),
            inboxRootResolver: () => sp.GetRequiredService<SettingsService>().Get(
                "ExtensionImport.InboxRoot",
                ExtensionImportService.DefaultInboxRoot),
            // Browser imports count against the same trial limit as folder imports.
            license: sp.GetRequiredService<ILicenseService>()));

        // Local API server
        services.AddSingleton(sp => new LocalApiService(
            appVersion: AppInfo.Version,
            pairingRequestor: sp.GetRequiredService<ExtensionTokenService>().RequestPairingAsync,
            tokenValidator: token => sp.GetRequiredService<ExtensionTokenService>().ValidateToken(token),
            isPaired: () => sp.GetRequiredService<ExtensionTokenService>().IsPaired,
            importHandler: sp.GetRequiredService<ExtensionImportService>().ImportAsync));

        // Application services
        services.AddScoped<ILibraryService, LibraryService>();
        // LibraryService reads series names, sizes and media kinds through this.
        services.AddSingleton<IMetadataService, MetadataService>();
        // Auto-import of watched folders; it caps trial imports through the licence service.
        services.AddSingleton<WatcherService>();

        // ViewModels & Windows
        services.AddTransient<Desktop.ViewModels.MainViewModel>();
        services.AddTransient<MainWindow>(sp => new MainWindow
        {
            DataContext = sp.GetRequiredService<Desktop.ViewModels.MainViewModel>()
        });
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // These singletons are disposed explicitly before the provider, fixing the shutdown order;
        // disposing the provider afterwards may dispose them again, so their Dispose must tolerate
        // a second call.
        _serviceProvider?.GetService<UpdateService>()?.Dispose();
        _serviceProvider?.GetService<PhotoshopBridgeService>()?.Dispose();
        _serviceProvider?.GetService<LocalApiService>()?.Dispose();
        _serviceProvider?.GetService<TaggingQueue>()?.Dispose();
        _serviceProvider?.GetService<ClipTaggerService>()?.Dispose();
        // The logger goes after the queue and CLIP, whose last writes would otherwise throw.
        _serviceProvider?.GetService<TaggingLogger>()?.Dispose();
        _serviceProvider?.Dispose();

        // Clean up full-resolution video frame cache
        MovImportService.ClearFullResolutionCache();

        base.OnExit(e);
    }
}
