using FenteBex.Printers;
using FenteBex.Printers.Models;
using Microsoft.EntityFrameworkCore;

namespace FenteBex.MAUI.Shared.Data;

/// <summary>
/// Baza programu: paragony, ustawienia, raporty dobowe, historia ustawień, klucze API, pamięć
/// drukarki i kasa (POS). Migracje SQLite są w Migrations/SQLite, SQL Server — w Migrations/SqlServer
/// (<see cref="SqlServerApplicationDbContext"/>).
/// </summary>
public class ApplicationDbContext : DbContext
{
    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options)
        : base(options)
    {
    }

    public DbSet<Receipt> Receipts => Set<Receipt>();
    public DbSet<ReceiptProduct> ReceiptProducts => Set<ReceiptProduct>();
    public DbSet<FiscalUserSettings> FiscalUserSettings => Set<FiscalUserSettings>();
    public DbSet<PrinterConnectionDetails> PrinterConnectionDetails => Set<PrinterConnectionDetails>();
    public DbSet<DailyReport> DailyReports => Set<DailyReport>();
    public DbSet<DailyReportHistory> DailyReportHistory => Set<DailyReportHistory>();
    public DbSet<SettingsHistory> SettingsHistory => Set<SettingsHistory>();
    public DbSet<ApiKey> ApiKeys => Set<ApiKey>();
    public DbSet<PrinterMemoryDocument> PrinterMemoryDocuments => Set<PrinterMemoryDocument>();
    public DbSet<PrinterMemoryCursor> PrinterMemoryCursors => Set<PrinterMemoryCursor>();

    // ---- Kasa (POS)
    public DbSet<PosProduct> PosProducts => Set<PosProduct>();
    public DbSet<PosProductCode> PosProductCodes => Set<PosProductCode>();
    public DbSet<PosCategory> PosCategories => Set<PosCategory>();
    public DbSet<PosModifierGroup> PosModifierGroups => Set<PosModifierGroup>();
    public DbSet<PosProductModifierGroup> PosProductModifierGroups => Set<PosProductModifierGroup>();
    public DbSet<PosDiscountPreset> PosDiscountPresets => Set<PosDiscountPreset>();
    public DbSet<PosUser> PosUsers => Set<PosUser>();
    public DbSet<PosAuditLog> PosAuditLog => Set<PosAuditLog>();
    public DbSet<PosPaymentRecord> PosPayments => Set<PosPaymentRecord>();
    public DbSet<PosParkedCart> PosParkedCarts => Set<PosParkedCart>();
    public DbSet<PosSettingsRow> PosSettings => Set<PosSettingsRow>();
    public DbSet<PosImportBackup> PosImportBackups => Set<PosImportBackup>();
    public DbSet<PosNumberSequence> PosNumberSequences => Set<PosNumberSequence>();
    public DbSet<PosOmsOrder> PosOmsOrders => Set<PosOmsOrder>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        modelBuilder.Entity<Receipt>(b =>
        {
            b.ToTable("Receipts");
            // Kolumny bez wartości, dopóki drukarka/OMS ich nie uzupełni.
            b.Property(x => x.FiscalId).IsRequired(false);
            b.Property(x => x.PrinterEreceiptResponse).IsRequired(false);
            b.Property(x => x.ErpOrderKey).IsRequired(false);
            b.Property(x => x.OmsMarkError).IsRequired(false);
            // On SQL Server this becomes decimal(18,2), so stored amounts keep two decimal places.
            // SQLite keeps decimals as TEXT.
            b.Property(x => x.ElzabExpectedTotal).HasPrecision(18, 2);
            // Usunięcie paragonu usuwa jego pozycje.
            b.HasMany(x => x.Products).WithOne(x => x.Receipt)
                .HasForeignKey(x => x.ReceiptId).OnDelete(DeleteBehavior.Cascade);
            // These indexes serve queries that filter or order receipts by date, by the next retry
            // time of each stage, or by order number.
            b.HasIndex(x => x.DateAdd);
            b.HasIndex(x => x.FiscalizationDate);
            b.HasIndex(x => x.ElzabNextRetryAt);
            b.HasIndex(x => x.LinkNextRetryAt);
            b.HasIndex(x => x.LinkOmsNextRetryAt);
            b.HasIndex(x => x.OrderNumber);
        });

        modelBuilder.Entity<DailyReport>(b =>
        {
            b.Property(x => x.GrossTotal).HasPrecision(18, 2);
            b.Property(x => x.TaxTotal).HasPrecision(18, 2);
            b.Property(x => x.CancelledAmount).HasPrecision(18, 2);
            b.Property(x => x.InvoiceGross).HasPrecision(18, 2);
            b.HasIndex(x => x.ReportAt);
            // Jeden raport o danym numerze na drukarkę.
            b.HasIndex(x => new { x.PrinterUniqueNumber, x.ReportNumber }).IsUnique();
        });

        modelBuilder.Entity<DailyReportHistory>(b =>
        {
            b.ToTable("DailyReportHistory");
            b.Property(x => x.ErrorMessage).IsRequired(false);
            b.Property(x => x.PrinterSerialNumber).IsRequired(false);
        });

        modelBuilder.Entity<SettingsHistory>(b =>
        {
            b.ToTable("SettingsHistory");
            b.HasIndex(x => x.ChangedAt);
        });

        // A second key with the same hash fails on save with DbUpdateException.
        modelBuilder.Entity<ApiKey>().HasIndex(x => x.KeyHash).IsUnique();

        // Logiczny klucz dokumentu pamięci i kursora (Id to tylko klucz techniczny).
        modelBuilder.Entity<PrinterMemoryDocument>()
            .HasIndex(x => new { x.PrinterUniqueNo, x.MemoryLabel, x.MemoryDocId, x.Protocol }).IsUnique();
        // There is one cursor per printer and memory label. The document index above also
        // separates rows by document id and protocol.
        modelBuilder.Entity<PrinterMemoryCursor>()
            .HasIndex(x => new { x.PrinterUniqueNo, x.MemoryLabel }).IsUnique();

        modelBuilder.Entity<PosProduct>(b =>
        {
            // Deleting a product removes its codes and its modifier-group links. The child rows
            // have no navigation back to the product.
            b.HasMany(x => x.Codes).WithOne().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Cascade);
            b.HasMany(x => x.ModifierGroups).WithOne().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Cascade);
            // Nazwa towaru w katalogu jest jednoznaczna (zapis duplikatu kończy się DbUpdateException).
            b.HasIndex(x => x.NameKey).IsUnique();
            b.HasIndex(x => x.Ean);
            b.HasIndex(x => x.CategoryId);
            // The composite index also serves lookups on Origin alone, or on Origin with
            // ExternalId, because those are its leading columns.
            b.HasIndex(x => new { x.Origin, x.ExternalId, x.ExternalVariantId });
            b.HasIndex(x => x.VariantGroup);
        });

        // This index is not unique, so the same code may be stored on more than one row.
        modelBuilder.Entity<PosProductCode>().HasIndex(x => x.Code);

        modelBuilder.Entity<PosModifierGroup>()
            .HasMany(x => x.Options).WithOne().HasForeignKey(x => x.GroupId).OnDelete(DeleteBehavior.Cascade);
        // Options have no DbSet, so the table name is set here. Otherwise it would follow the
        // class name.
        modelBuilder.Entity<PosModifierOption>().ToTable("PosModifierOptions");

        modelBuilder.Entity<PosProductModifierGroup>(b =>
        {
            // Jeden wiersz na parę produkt–grupa.
            b.HasKey(x => new { x.ProductId, x.GroupId });
            // Deleting a group also removes its product links. With the product-side cascade, a
            // link row never outlives either end.
            b.HasOne<PosModifierGroup>().WithMany().HasForeignKey(x => x.GroupId).OnDelete(DeleteBehavior.Cascade);
        });

        // Jedyny wiersz ma Id = 1 nadawane w kodzie, nie przez bazę.
        modelBuilder.Entity<PosSettingsRow>().Property(x => x.Id).ValueGeneratedNever();
        // The same rule applies here: Id must be set in code before insert, because EF will not
        // ask the database for one.
        modelBuilder.Entity<PosNumberSequence>().Property(x => x.Id).ValueGeneratedNever();

        modelBuilder.Entity<PosAuditLog>().HasIndex(x => x.At);
        // A payment repeated with the same idempotency key is rejected on save instead of being
        // stored twice.
        modelBuilder.Entity<PosPaymentRecord>().HasIndex(x => x.IdempotencyKey).IsUnique();
        // Jedna wysyłka do sklepu na paragon kasy.
        modelBuilder.Entity<PosOmsOrder>().HasIndex(x => x.KasaReceiptId).IsUnique();
    }
}
