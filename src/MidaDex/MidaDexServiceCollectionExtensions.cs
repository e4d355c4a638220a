using MidaDex.Data;
using MidaDex.Services;
using MidaDex.Sinks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Extensions.Logging;

namespace MidaDex;

public static class MidaDexServiceCollectionExtensions
{
    /// <summary>
    /// Log store: options from the "MidaDex" section, the SQLite context factory, the flush and
    /// retention services and the reader used by the log browser.
    /// </summary>
    public static IServiceCollection AddMidaDex(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddOptions<MidaDexOptions>().Bind(configuration.GetSection(MidaDexOptions.SectionName));
        // The store's own commands are not logged: through the app's logger they would be queued
        // and written again on every flush.
        services.AddDbContextFactory<LogDbContext>((sp, o) =>
            o.UseSqlite(sp.GetRequiredService<IOptions<MidaDexOptions>>().Value.ConnectionString)
                .UseLoggerFactory(NullLoggerFactory.Instance));
        services.AddHostedService<LogFlushService>();
        services.AddHostedService<LogRetentionService>();
        // Scoped: each reader holds its own connection and is disposed with its scope.
        services.AddScoped<LogReader>();
        return services;
    }

    /// <summary>
    /// Sends the app's logs to the MidaDex queue (written to the store by the flush service of
    /// <see cref="AddMidaDex"/>). Levels are applied per event from the current options.
    /// </summary>
    public static ILoggingBuilder AddMidaDexLogging(this ILoggingBuilder builder, IConfiguration configuration,
        string appName, Action<MidaDexOptions>? configure = null)
    {
        var startup = new MidaDexOptions();
        configuration.GetSection(MidaDexOptions.SectionName).Bind(startup);
        configure?.Invoke(startup);
        if (configure is not null)
            builder.Services.Configure(configure);

        builder.Services.AddSingleton<ILoggerProvider>(sp =>
        {
            var options = sp.GetRequiredService<IOptionsMonitor<MidaDexOptions>>();
            // MidaDex:AppName (the host sets it per instance) names the rows; appName when it is unset.
            var app = string.IsNullOrWhiteSpace(options.CurrentValue.AppName) ? appName : options.CurrentValue.AppName;
            var logger = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .Filter.With(new DynamicLevelFilter(options))
                .WriteTo.Sink(new DbLogSink(app, startup.StoreMessageTemplates))
                .CreateLogger();
            return new SerilogLoggerProvider(logger, dispose: true);
        });
        // The provider gets every level; DynamicLevelFilter decides.
        builder.AddFilter<SerilogLoggerProvider>(null, LogLevel.Trace);
        return builder;
    }
}
