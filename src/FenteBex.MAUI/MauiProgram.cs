/*
 * Builds the MAUI Blazor app: it runs the exclusive-mode guard, makes sure the settings file
 * exists, loads it as required configuration, registers shared and Windows-specific singletons,
 * then builds the app and starts its services before returning it. The settings file must exist
 * before it is added as configuration.
 */
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;
using MidaDex;
using FenteBex.MAUI.Services;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.Services;
using FenteBex.MAUI.Shared.Services.Device;
using FenteBex.MAUI.Shared.Services.Scanning;
using FenteBex.MAUI.Platforms.Windows;

namespace FenteBex.MAUI;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        FenteBex.MAUI.Services.ServiceModeGuard.EnforceExclusiveMode();

        ServiceInjectionHelper.EnsureAppsettingsExists();

        var builder = MauiApp.CreateBuilder();

        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts => { fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular"); });

        // With optional false, a missing file throws here, so the existence check above must come
        // first.
        builder.Configuration.AddJsonFile(ServiceInjectionHelper.AppSettingsPath, optional: false, reloadOnChange: false);

        ServiceInjectionHelper.RegisterCommonServices(builder.Services, builder.Configuration);
        // Logging is set up from configuration, so it depends on the JSON file added above.
        builder.Logging.AddMidaDexLogging(builder.Configuration, "FenteBexEparagon", opts =>
        {
            opts.AppNamespace = "FenteBex,MidaDex";
            // Indexer assignment means a repeated key overwrites the earlier value rather than
            // throwing.
            foreach (var kv in ServiceInjectionHelper.MidaDexLevelOverrides)
                opts.LevelOverrides[kv.Key] = kv.Value;
        });
        builder.Services.AddSingleton<IFormFactor, FormFactor>();
        builder.Services.AddSingleton<IAutoStartService, AutoStartService>();

        builder.Services.AddSingleton<IDeviceSettingsStore, MauiDeviceSettingsStore>();
        builder.Services.AddSingleton<IKioskMode, WindowsKioskMode>();
        builder.Services.AddSingleton<ICameraPresence, WindowsCameraPresence>();

        builder.Services.AddSingleton<HostedServiceExecutor>();
        builder.Services.AddSingleton<AppCleanupService>();

        builder.Services.AddMauiBlazorWebView();

        var app = builder.Build();

        StartServices(app);

        return app;
    }

    private static void StartServices(MauiApp app)
    {
        ServiceInjectionHelper.WebApplicationStartup(app.Services);
        using var scope = app.Services.CreateScope();
        // Blocks until startup finishes; the default token means this start cannot be cancelled.
        scope.ServiceProvider.GetRequiredService<HostedServiceExecutor>().StartAsync(default).GetAwaiter().GetResult();
    }
}
