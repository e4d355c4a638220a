using System.Text.RegularExpressions;
using FenteBex.Guard.Models;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.Services;
using FenteBex.MAUI.Shared.Services.Pos;
using FenteBex.MAUI.Web.Api;
using FenteBex.MAUI.Web.Components;
using FenteBex.MAUI.Web.Services;
using MidaDex;

// Must precede AddJsonFile below, which is not optional and would fail on a missing file.
ServiceInjectionHelper.EnsureAppsettingsExists();

var dataDir = ServiceInjectionHelper.GetAppDataPath();

// Autotest: wartości z selftest.env w katalogu danych mają pierwszeństwo przed zmiennymi środowiskowymi.
var selfTestEnv = Path.Combine(dataDir, StartupSelfTest.EnvFileName);
if (File.Exists(selfTestEnv))
    StartupSelfTest.Overrides = StartupSelfTest.ParseEnvFile(File.ReadAllText(selfTestEnv));

// The Guard launches the exe from its own folder, so the content root is the program folder,
// not the working directory.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});

builder.Configuration.AddJsonFile(ServiceInjectionHelper.AppSettingsPath, optional: false, reloadOnChange: false);

// Port ustawiony w Guardzie (guard.config.json) zastępuje port adresu Kestrela z appsettings.
if (File.Exists(GuardConfigReader.ConfigPath)
    && GuardConfig.Load(GuardConfigReader.ConfigPath).AppPort is var guardPort and >= 1 and <= 65535
    && builder.Configuration["Kestrel:Endpoints:Http:Url"] is { } kestrelUrl)
{
    builder.Configuration["Kestrel:Endpoints:Http:Url"] =
        Regex.Replace(kestrelUrl.TrimEnd('/'), @":\d+$", "") + ":" + guardPort;
}

// Static files of the referenced libraries (_content/…) also when run from the build output.
builder.WebHost.UseStaticWebAssets();

// No-op outside the Windows service control manager.
builder.Host.UseWindowsService(o => o.ServiceName = InstanceInfo.ServiceName);

builder.Services.RegisterCommonServices(builder.Configuration);
builder.Logging.AddMidaDexLogging(builder.Configuration, "FenteBexEparagon", opts =>
{
    opts.AppNamespace = ServiceInjectionHelper.MidaDexAppNamespace;
    foreach (var kv in ServiceInjectionHelper.MidaDexLevelOverrides)
        opts.LevelOverrides[kv.Key] = kv.Value;
});
builder.Services.AddSingleton<IFormFactor, FormFactor>();
builder.Services.AddSingleton<ApiUsageLog>();

builder.Services.AddRazorComponents()
    .AddInteractiveServerComponents();

var app = builder.Build();

app.Services.WebApplicationStartup();

if (StartupSelfTest.IsRequested())
    return StartupSelfTest.Run(dataDir);

// Czas każdego zapytania /api do dziennika API (odrzucone zapisuje już filtr kluczy).
app.Use(async (context, next) =>
{
    if (!context.Request.Path.StartsWithSegments("/api"))
    {
        await next();
        return;
    }
    var time = context.RequestServices.GetRequiredService<TimeProvider>();
    var started = time.GetTimestamp();
    await next();
    context.RequestServices.GetRequiredService<ApiUsageLog>().Completed(context, started, context.Response.StatusCode);
});

app.UseStaticFiles();
app.UseAntiforgery();

app.MapReceiptsApi();

// Stan fiskalizacji dla Guarda (tray i log).
app.MapGet("/api/guard/status", async (FiscalHealthService health) =>
{
    var status = await health.GetAsync();
    return Results.Json(new { fiscalizing = status.Fiscalizing, reason = status.Reason });
});

// Zdjęcia towarów kasy; nazwa pliku w ?v= zmienia się razem ze zdjęciem, więc odpowiedź może być długo w pamięci podręcznej.
app.MapGet("/kasa/img/{id:int}", async (int id, PosCatalogService catalog, PosImageStore images, HttpContext context) =>
{
    var product = await catalog.GetAsync(id, context.RequestAborted);
    if (product?.ImagePath is not { } fileName || images.OpenRead(fileName) is not { } stream)
        return Results.NotFound();
    context.Response.Headers.CacheControl = "public, max-age=31536000, immutable";
    return Results.File(stream, PosImageStore.ContentType(fileName));
});

app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(FenteBex.MAUI.Shared.Routes).Assembly,
        typeof(MidaDex.Components.Pages.LogBrowserPage).Assembly);

app.Run();
return 0;

public partial class Program;
