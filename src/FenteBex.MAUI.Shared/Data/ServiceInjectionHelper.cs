using FenteBex.MAUI.Shared.BackgroundServices;
using FenteBex.MAUI.Shared.ExternalApi.Factories;
using FenteBex.MAUI.Shared.ExternalApi.Implementations;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.MAUI.Shared.Services;
using FenteBex.MAUI.Shared.Services.Apilo;
using FenteBex.MAUI.Shared.Services.Device;
using FenteBex.MAUI.Shared.Services.Pos;
using FenteBex.MAUI.Shared.Services.Pos.Oms;
using FenteBex.MAUI.Shared.Services.Pdf;
using FenteBex.MAUI.Shared.Services.Scanning;
using BradeZo;
using MidaDex;
using CalmeZa.Shared.Apilo;
using CalmeZa.Shared.License;
using VersionCheckService = FenteBex.MAUI.Shared.Services.VersionCheckService;
using CalmeZa.Shared.Utilities;
using Microsoft.AspNetCore.Components.QuickGrid;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Sqlite;
using Microsoft.EntityFrameworkCore.SqlServer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using FenteBex.Printers.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace FenteBex.MAUI.Shared.Data;

/// <summary>
/// Provides helper methods for registering and configuring application services, database connections, and startup logic
/// for the FenteBex application.
/// </summary>
/// <remarks>Use this class to simplify service registration in Blazor Server
/// and Blazor Hybrid (WebView/MAUI) applications. The methods encapsulate common configuration tasks, including dependency
/// injection setup for core services, selection of database providers (SQLite or SQL Server), database migration on
/// startup, and ensuring the presence of required configuration files. Typical usage involves calling these methods
/// during application startup to initialize services, configure logging, and apply database
/// migrations.</remarks>
public static class ServiceInjectionHelper
{
    /// <summary>
    /// The namespace MidaDex classifies the app's own log lines under, set explicitly rather than derived from the
    /// assembly name.
    /// </summary>
    public const string MidaDexAppNamespace = "FenteBex,MidaDex";

    /// <summary>
    /// Minimum log levels for logger categories that would otherwise flood the logs at the default
    /// <c>Information</c> level.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> MidaDexLevelOverrides =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Microsoft.Hosting.Lifetime"] = "Warning",
            // Every plain-HTTP hit on a TLS endpoint logs "Failed to determine the https port" at Warning.
            ["Microsoft.AspNetCore.HttpsPolicy.HttpsRedirectionMiddleware"] = "Error",
            // Query iteration errors re-logged on every grid filter or sort.
            ["Microsoft.EntityFrameworkCore.Query"] = "Error"
};

    /// <summary>
    /// Shared platform services for every device-bound UI surface (the POS and the Kasa). Scoped, so each circuit
    /// and each WebView window gets its own, which lets a scanner land in the window holding focus.
    /// </summary>
    public static IServiceCollection AddKasaPlatform(this IServiceCollection services)
    {
        services.TryAddSingleton(TimeProvider.System);
        services.AddScoped<BarcodeScanner>();
        services.AddScoped<IBarcodeScanner>(sp => sp.GetRequiredService<BarcodeScanner>());

        // TryAdd: a host may register its own store before this runs.
        services.TryAddScoped<IDeviceSettingsStore, BrowserDeviceSettingsStore>();
        services.AddScoped<IPosDeviceSettings, PosDeviceSettingsService>();
        services.TryAddScoped<IKioskMode, BrowserKioskMode>();

        // Approval of enabling the Kasa by PIN.
        services.AddScoped<PinKasaEnableApproval>();
        services.AddScoped<IKasaEnableApproval>(sp => sp.GetRequiredService<PinKasaEnableApproval>());

        services.AddScoped<KasaStartup>();
        services.AddScoped<KasaKioskSession>();
        return services;
    }

    /// <summary>
    /// Register all services common to Blazor Server and the Blazor Hybrid (WebView/MAUI) variants:
    /// logging, database + EF factory, HTTP client, license check, business services (personalization,
    /// ERP / OMS connectors, receipt + daily-report background services and the hosting
    /// services that drive them).
    ///
    /// Per-host differences (Serilog sink set, startup migration strategy) stay in the callers.
    /// </summary>
    public static void RegisterCommonServices(this IServiceCollection services, IConfiguration configuration)
    {
        // Code pages such as CP1250 are only available on .NET Core once this provider is registered.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        // Configures the receipt PDF engine from configuration.
        ReceiptPdf.Configure(configuration);

        var appDataPath = GetAppDataPath();
        var dbFileName = ConfigurationExtensions.GetConnectionString(configuration, "DefaultConnection");
        var logsDbPath = Path.Combine(appDataPath, "logs.sqlite");

        // The in-memory entries are added after the app configuration, so they override any
        // MidaDex:ConnectionString, AppName or AppNamespace values in appsettings. The logs
        // database always sits next to the main data.
        var configBuilder = new ConfigurationBuilder()
            .AddConfiguration(configuration)
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["MidaDex:ConnectionString"] = $"DataSource={logsDbPath};Cache=Shared",
                ["MidaDex:AppName"]          = $"FenteBexEparagon{InstanceInfo.Suffix}",
                ["MidaDex:AppNamespace"]     = MidaDexAppNamespace
            });

        var midaDexConfig = configBuilder.Build();
        services.AddMidaDex(midaDexConfig);

        // Per-category thresholds for the MidaDex loggers.
        services.PostConfigure<MidaDexOptions>(o =>
        {
            // Runs after every other configuration of MidaDexOptions, so these levels win over the
            // same categories set in appsettings.
            foreach (var (category, level) in MidaDexLevelOverrides)
                o.LevelOverrides[category] = level;
        });

        // Any value other than "SqlServer" (compared case-insensitively), including a missing one,
        // selects SQLite.
        var dbProvider = configuration.GetValue<string>("Database:Provider") ?? "SQLite";

        if (dbProvider.Equals("SqlServer", StringComparison.OrdinalIgnoreCase))
        {
            var sqlServerConnectionString = ConfigurationExtensions.GetConnectionString(configuration, "SqlServerConnection");
            services.AddDbContextFactory<SqlServerApplicationDbContext>(
                options => options.UseSqlServer(sqlServerConnectionString),
                lifetime: ServiceLifetime.Singleton);

            // Under SQL Server the scoped ApplicationDbContext is a SqlServerApplicationDbContext
            // made by the singleton factory. The scope disposes it, so callers must not dispose it
            // themselves.
            services.AddScoped<ApplicationDbContext>(sp =>
                sp.GetRequiredService<IDbContextFactory<SqlServerApplicationDbContext>>().CreateDbContext());

            // Wraps the SQL Server factory so consumers that ask for
            // IDbContextFactory<ApplicationDbContext> work with either provider. On the SQLite
            // branch the factory registration provides that service directly.
            services.AddSingleton<IDbContextFactory<ApplicationDbContext>>(sp =>
                new ApplicationDbContextFactoryWrapper<SqlServerApplicationDbContext>(
                    sp.GetRequiredService<IDbContextFactory<SqlServerApplicationDbContext>>()));
        }
        else
        {
            // The connection string is treated as a file name and resolved against the data
            // folder. With the default "sadb.sqlite" the database lives at <dataDir>/sadb.sqlite,
            // whatever the working directory is. A missing DefaultConnection makes dbFileName
            // null, and Path.Combine then throws while services are being registered.
            var dbPath = Path.Combine(appDataPath, dbFileName);
            var connectionString = $"Data Source={dbPath}";
            services.AddDbContextFactory<ApplicationDbContext>(
                options => options.UseSqlite(connectionString)
                    .ConfigureWarnings(w => w.Ignore(RelationalEventId.NonTransactionalMigrationOperationWarning)),
                lifetime: ServiceLifetime.Singleton);
        }
        
        services.AddSingleton(new DatabaseProviderInfo(dbProvider));

        services.AddHttpClient();

        // Falls back to an empty version string when the assembly has no version, so the license
        // registration always receives a non-null value.
        var appVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";
        services.AddBradeZo(
            "FenteBexEparagon",
            appVersion,
            Path.Combine(appDataPath, "license.dat"));

        // Which optional fiscal features the license unlocks.
        services.AddSingleton(sp => new PersonalizationService(
            sp.GetRequiredService<LicenseState>(),
            sp.GetRequiredService<FiscalSettingsResolver>(),
            sp.GetRequiredService<ILogger<PersonalizationService>>()));

        // Read-only observer of the fiscal license mode for the status panel.
        services.AddSingleton<FiscalLicenseMode>();

        // Per-key API access: key service and usage writer.
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<ApiKeyService>();
        services.AddHostedService<ApiKeyUsageWriter>();

        // E-receipt link feature.
        services.AddSingleton<IEReceiptLinkEligibility>(sp => sp.GetRequiredService<PersonalizationService>());
        services.AddOptions<EReceiptLinkOptions>()
            .Configure<ILogger<EReceiptLinkClient>>((o, log) =>
            {
                // Only overrides BackupServerUrl when the key is present. An empty-string value
                // still counts as present and is assigned.
                if (configuration["EReceiptLink:BackupServerUrl"] is { } backupUrl)
                    o.BackupServerUrl = backupUrl;
                if (configuration["EReceiptLink:MainServerUrl"] is { } mainUrl)
                    o.MainServerUrl = mainUrl;
                if (configuration["EReceiptLink:StorageBaseUrl"] is { } storageUrl)
                    o.StorageBaseUrl = storageUrl;
                o.NormalizeApiServers(false, log);
            });
        services.AddHttpClient("EReceiptLink",
            c => c.Timeout = TimeSpan.FromSeconds(15));
        services.AddSingleton<EReceiptLinkClient>();
        services.AddSingleton<EReceiptLinkService>();
        // Mail queue with a background drain.
        services.AddSingleton<EReceiptLinkMailQueue>();
        services.AddHostedService<EReceiptLinkMailDrainService>();

        // Deferred customer mail is handled by the receipt listener.
        services.AddSingleton<IEReceiptLinkDeferredMail>(sp =>
            sp.GetRequiredService<ReceiptWebSocketListener>());

        // OMS order-source resolver and write-back.
        services.AddSingleton<IEReceiptLinkOmsApiSource, EReceiptLinkOmsApiSource>();
        services.AddSingleton<EReceiptLinkOmsWriter>();
        services.AddHostedService<EReceiptLinkRetryService>();

        services.AddSingleton<ElzabJwsRetryService>();
        services.AddHostedService<ElzabJwsRetryHostedService>();

        services.AddSingleton<SettingsHistoryService>();
        services.AddSingleton<IOmsFieldSource, OmsFieldSource>();
        services.AddSingleton<OmsFieldService>();

        services.AddSingleton<FiscalSettingsResolver>();

        // Records whether the schema migration has run in this process.
        services.AddSingleton<DatabaseStartupState>();
        services.AddSingleton<DatabaseTools>();
        services.AddSingleton<DailyReportPauseEvaluator>();
        services.AddSingleton<DailyReportsService>();
        services.AddSingleton<DailyReportReaderService>();
        // Reads a device's fiscal memory.
        services.AddSingleton<PrinterMemoryService>();
        // The factory captures appDataPath at registration time, so maintenance works on the same
        // folder that holds the SQLite file and logs.sqlite.
        services.AddSingleton(sp => new DbMaintenanceService(
            appDataPath,
            sp.GetRequiredService<IDbContextFactory<ApplicationDbContext>>(),
            sp.GetRequiredService<ILogger<DbMaintenanceService>>()));

        services.AddSingleton<NotificationService>();
        services.AddSingleton<VersionCheckService>();
        services.AddSingleton<ApplicationLockService>();

        // Shared flag for the quiet window after a SQL run, so background workers hold back.
        services.AddSingleton<SqlQuietWindowState>();

        // Fiscal-health surfacing and printer reachability.
        services.AddSingleton<FiscalHealthTracker>();
        services.AddSingleton<FiscalHealthService>();
        services.AddHostedService<PrinterReachabilityHostedService>();

        services.AddSingleton<ApiServiceFactory>();
        services.AddSingleton<ErpApiFactory>();

        services.AddSingleton<BaselinkerReceiptFileUploader>();

        // Orders that still owe the OMS a receipt mark.
        services.AddSingleton<PendingOmsReceiptMarks>();
        services.AddSingleton<ErpBaseReceiptMarker>();

        // Serialises receipt handling per order.
        services.AddSingleton<ReceiptProcessingGate>();

        // Registered before ReceiptWebSocketListener.
        services.AddSingleton<EReceiptHealer>();
        // Singleton; the listener is also exposed through IEReceiptLinkDeferredMail and
        // IEReceiptPdfSource, which both forward to this one instance.
        services.AddSingleton<ReceiptWebSocketListener>();
        services.AddSingleton<ReceiptIssuingService>();

        // ---- POS — the native point-of-sale.
        services.AddSingleton<PosNumberService>();
        services.AddSingleton<PosPluGuard>();
        services.AddSingleton<PosCatalogService>();
        // Read side of the receipt stores.
        services.AddSingleton<PosReceiptReader>();
        // Scoped: per-circuit state so concurrent POS sessions don't share one cart.
        services.AddScoped<PosCartState>();
        services.AddScoped<PosManagerSession>();
        // Adds the scoped device services. TimeProvider is already registered above, so the TryAdd
        // inside AddKasaPlatform leaves it unchanged.
        services.AddKasaPlatform();
        services.AddSingleton<PosCategoryService>();
        services.AddSingleton<PosModifierService>();
        services.AddSingleton(new PosImageOptions());
        services.AddHttpClient("PosImages", c => c.Timeout = TimeSpan.FromSeconds(30))
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { ConnectCallback = PosImageStore.ConnectPublicAsync });
        // Images are stored under <dataDir>/pos-images and downloaded through the "PosImages"
        // named client, which has a 30 s timeout and connects only to public addresses.
        services.AddSingleton(sp => new PosImageStore(
            Path.Combine(appDataPath, "pos-images"),
            sp.GetRequiredService<IDbContextFactory<ApplicationDbContext>>(),
            sp.GetRequiredService<IHttpClientFactory>(),
            sp.GetRequiredService<PosImageOptions>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<ILogger<PosImageStore>>()));
        // POS captured-event log.
        services.AddSingleton<PosAuditService>();
        services.AddSingleton(new PosPinOptions());
        services.AddSingleton<PosUserService>();
        services.AddSingleton<PosParkedCartService>();
        services.AddSingleton<PosDiscountPresetService>();
        services.AddSingleton<PosSettingsService>();
        services.AddSingleton<PosImportService>();
        // Shift reports.
        services.AddSingleton<PosShiftReportService>();
        // Payment terminal.
        services.AddSingleton<IPaymentTerminal, ManualPaymentTerminal>();
        services.AddSingleton<PosPaymentService>();

        // POS OMS gate.
        services.AddHttpClient("PosOms", c => c.Timeout = TimeSpan.FromSeconds(30));
        services.AddSingleton<PosOmsRateLimiter>();
        services.AddSingleton<IPosOmsGatewayFactory, PosOmsGatewayFactory>();
        services.AddSingleton<PosOmsGate>();
        services.AddSingleton<PosOmsOrderGuard>();
        // E-receipt PDFs come from the receipt listener.
        services.AddSingleton<IEReceiptPdfSource>(sp => sp.GetRequiredService<ReceiptWebSocketListener>());
        services.AddSingleton<PosOmsOrderService>();
        services.AddSingleton<PosCatalogSyncService>();
        services.AddHostedService<PosOmsOrderHostedService>();
        services.AddHostedService<PosCatalogSyncHostedService>();

        services.AddSingleton<PosReceiptLinkReader>();

        services.AddSingleton<PosTileImages>();
        services.AddSingleton<KasaLicense>();

        // Server options bound once from configuration.
        services.AddSingleton(EparagonServerOptions.FromConfiguration(configuration, false));

        // ---- Printer status probe.
        services.AddSingleton<IHostNetworkProbe, HostNetworkProbe>();
        services.AddSingleton(new PrinterCheckOptions());
        services.AddHttpClient("PrinterCheck", c => c.Timeout = TimeSpan.FromSeconds(5));

        services.AddSingleton<PrinterCheckService>();

        // ---- Email sender.
        services.AddSingleton<EmailSenderService>();

        services.AddSingleton<SellasistOMSApi>();
        services.AddSingleton<BaselinkerOMSApi>();

        // Apilo client without automatic redirects.
        services.AddHttpClient("Apilo", c => c.Timeout = TimeSpan.FromSeconds(30))
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });
        services.AddSingleton<IApiloConnectionStore, ApiloConnectionStore>();
        services.AddSingleton<ApiloClient>();
        services.AddSingleton<ApiloIssueBoard>();
        services.AddSingleton<ApiloConnectionService>();
        services.AddHostedService<ApiloFileRetryService>();

        services.AddSingleton<ApiloOMSApi>();
        services.AddSingleton<SubiektOMSApi>();
        services.AddSingleton<NexoOMSApi>();
        services.AddSingleton<OptimaOMSApi>();

        // Registered with AddSingleton rather than TryAdd, so a host's own IAutoStartService must
        // be registered after this call to take precedence when a single instance is resolved.
        services.AddSingleton<IAutoStartService, NullAutoStartService>();

        // License re-check runs periodically throughout the server lifetime
        services.AddHostedService<LicenseCheckHostedService>();

        services.AddHostedService<ReceiptBackgroundService>();
        services.AddHostedService<DailyReportBackgroundService>();
        services.AddHostedService<DailyReportReaderHostedService>();
        services.AddHostedService<SqlQuietWindowService>();
        services.AddHostedService<DbShrinkHostedService>();
        services.AddHostedService<PrinterMemoryRetentionHostedService>();

        services.AddQuickGridEntityFrameworkAdapter();

        services.AddSingleton<FiscalDatabaseTools>();
    }

    /// <summary>
    /// Returns the platform-appropriate application data directory path for the current operating system.
    /// </summary>
    /// <remarks>On macOS and Mac Catalyst, returns a folder under the user's Application Support directory; on Windows,
    /// under the system-wide common application data directory; elsewhere, under the user's application data directory.
    /// The returned path is created if it does not already exist.</remarks>
    /// <returns>A string containing the absolute path to the application's data directory.</returns>
    public static string GetAppDataPath()
    {
        string basePath;

        // macOS and Mac Catalyst both store data under Application Support.
        if (IsMacDesktop)
        {
            basePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Application Support");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // CommonApplicationData is machine-wide, so on Windows every user account shares one
            // database, license and settings file.
            basePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData,
                Environment.SpecialFolderOption.Create);
        }
        else
        {
            basePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolderOption.Create);
        }

        var dataDir = Path.Combine(basePath, InstanceInfo.DataDirName);
        // CreateDirectory does nothing if the folder already exists, so this method can be called
        // repeatedly; it is called on every AppSettingsPath read.
        Directory.CreateDirectory(dataDir);
        return dataDir;
    }

    /// <summary>
    /// True on macOS and on Mac Catalyst, which .NET reports as a platform of its own.
    /// </summary>
    public static bool IsMacDesktop => OperatingSystem.IsMacCatalyst() || OperatingSystem.IsMacOS();

    /// <summary>
    /// On Mac and Android, appsettings.json lives in the data folder, because the install directory
    /// may not be writable there. Everywhere else it sits next to the binaries.
    /// </summary>
    public static string AppSettingsPath => AppSettingsPathFor(IsMacDesktop || OperatingSystem.IsAndroid(),
        GetAppDataPath, AppContext.BaseDirectory);

    /// <summary>Seam over the static reads so the choice is testable.</summary>
    internal static string AppSettingsPathFor(bool inDataDir, Func<string> dataDir, string baseDir)
        => Path.Combine(inDataDir ? dataDir() : baseDir, "appsettings.json");

    /// <summary>
    /// Applies pending database migrations and marks the database as ready.
    /// </summary>
    public static void WebApplicationStartup(this IServiceProvider services)
    {
        // A scope is needed because ApplicationDbContext is registered as scoped, and resolving it
        // from the root provider would fail under scope validation. The context is disposed
        // together with the scope.
        using var scope = services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // Migrate blocks until every pending migration has run. If it throws, MarkReady is skipped
        // and the database is never marked as ready.
        context.Database.Migrate();
        // Resolved from the root provider: DatabaseStartupState is a singleton, so the flag is
        // seen by every consumer.
        services.GetRequiredService<DatabaseStartupState>().MarkReady();
    }

    /// <summary>
    /// Writes a default appsettings.json to the app data directory if one doesn't already exist
    /// </summary>
    public static void EnsureAppsettingsExists()
    {
        var settingsPath = AppSettingsPath;
        
        // An existing file is never overwritten, even one that is incomplete.
        if (!File.Exists(settingsPath))
        {
            // These defaults match what the code reads: Database:Provider SQLite and a
            // DefaultConnection file name that gets combined with the data folder.
            var defaultSettings = @"{
  ""DetailedErrors"": true,
  ""MidaDex"": {
    ""AppName"": ""FenteBexEparagon"",
    ""FlushIntervalSeconds"": 1,
    ""Retention"": {
      ""Days"": 30,
      ""MaxRows"": 100000,
      ""IntervalMinutes"": 60
    }
  },
  ""AllowedHosts"": ""*"",
    ""Kestrel"": {
    ""Endpoints"": {
      ""Http"": {
        ""Url"": ""http://*:5050""
      }
    }
  },
  ""Database"": {
    ""Provider"": ""SQLite""
  },
  ""Pdf"": {
    ""Engine"": ""Auto""
  },
  ""ConnectionStrings"": {
    ""DefaultConnection"": ""sadb.sqlite"",
    ""SqlServerConnection"": ""Server=localhost;Database=FenteBex;Trusted_Connection=True;TrustServerCertificate=True;""
  }
}";
            File.WriteAllText(settingsPath, defaultSettings, System.Text.Encoding.UTF8);
        }
    }
}
