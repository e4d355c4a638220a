/*
 * Maps log rows and a settings table for Entity Framework Core. It caps text column lengths, marks
 * the required columns and indexes Timestamp, Level and both source columns. The settings row is
 * read by the fixed key 1.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace MidaDex.Data;

public class LogDbContext : DbContext
{
    public LogDbContext(DbContextOptions<LogDbContext> options) : base(options) { }

    public DbSet<LogEntry> LogEntries => Set<LogEntry>();
    public DbSet<LogSettings> LogSettings => Set<LogSettings>();

    protected override void OnModelCreating(ModelBuilder builder)
    {
        builder.Entity<LogEntry>(b =>
        {
            b.Property(x => x.Level).HasMaxLength(16).IsRequired();
            b.Property(x => x.Message).IsRequired();
            b.Property(x => x.SourceContext).HasMaxLength(256);
            b.Property(x => x.App).HasMaxLength(64).IsRequired();
            b.Property(x => x.LogSource).HasMaxLength(128);
            b.HasIndex(x => x.Timestamp);
            b.HasIndex(x => x.Level);
            b.HasIndex(x => x.SourceContext);
            b.HasIndex(x => x.LogSource);
        });

        builder.Entity<LogSettings>(b =>
        {
            // Settings ids are supplied by the caller rather than generated, so the single row can
            // carry the fixed id 1 that UstawieniaAsync looks up.
            b.Property(x => x.Id).ValueGeneratedNever();
        });
    }

    public Task<LogSettings?> UstawieniaAsync(CancellationToken ct = default) =>
        LogSettings.FirstOrDefaultAsync(s => s.Id == 1, ct);
}
