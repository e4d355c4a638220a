/*
 * Adds a packaging flag to receipt product rows and two prefix-list columns to the fiscal settings
 * table, and removes them again on rollback. Up and Down mirror each other: the three columns Up
 * adds are the three that Down drops, by the same table and column names. BuildTargetModel only
 * describes the whole model as it stands after this step; it issues no SQL. EF Core compares a
 * later model against this description to work out what the next migration must change. The
 * Migration attribute id sets this step's place in the apply order, and the DbContext attribute
 * binds it to ApplicationDbContext.
 */
namespace FenteBex.MAUI.Shared.Migrations.SQLite;

using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion.Internal;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using FenteBex.MAUI.Shared.Data;

/// <inheritdoc />
[DbContext(typeof(ApplicationDbContext))]
[Migration("20260523074846_PackagingDetectionPrefixes")]
public class PackagingDetectionPrefixes : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is NOT NULL, so SQLite needs a non-null default to add it to a table that
        // already has rows. Each existing receipt product gets 0, which reads back as false,
        // meaning not packaging, until that row is written again.
        migrationBuilder.AddColumn<bool>(
            name: "IsPackaging",
            table: "ReceiptProducts",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        // The model below maps this property as a primitive collection in a TEXT column, which EF
        // Core reads and writes as JSON. The "[]" default makes each existing settings row read
        // back as an empty list. A plain empty string would not parse as JSON, and NULL is barred
        // by nullable: false.
        migrationBuilder.AddColumn<string>(
            name: "PackagingNamePrefixes",
            table: "FiscalUserSettings",
            type: "TEXT",
            nullable: false,
            defaultValue: "[]");

        // Same shape and default as the name prefixes, so the two prefix lists stay independent
        // and both start empty on existing rows.
        migrationBuilder.AddColumn<string>(
            name: "PackagingSkuPrefixes",
            table: "FiscalUserSettings",
            type: "TEXT",
            nullable: false,
            defaultValue: "[]");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back discards every stored packaging flag. Applying Up again brings back only
        // the false default, not the earlier values.
        migrationBuilder.DropColumn(
            name: "IsPackaging",
            table: "ReceiptProducts");

        // The saved name prefixes are lost here. A later Up restores only the empty "[]" list.
        migrationBuilder.DropColumn(
            name: "PackagingNamePrefixes",
            table: "FiscalUserSettings");

        // Same as above for the SKU prefixes.
        migrationBuilder.DropColumn(
            name: "PackagingSkuPrefixes",
            table: "FiscalUserSettings");
    }

    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        // This model must match the schema that results from Up, including the three new columns.
        // Otherwise the next migration would be computed against a wrong starting point.
        modelBuilder
            .HasAnnotation("ProductVersion", "10.0.7");

        // Entities are named by type-name strings rather than CLR types, so this description does
        // not depend on the current shape of those classes.
        modelBuilder.Entity("FenteBex.Printers.FiscalUserSettings", b =>
            {
                // On SQLite an INTEGER key with ValueGeneratedOnAdd is assigned by the database on
                // insert, so new settings rows leave Id unset.
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<bool>("AddPtuLetter")
                    .HasColumnType("INTEGER");

                b.Property<bool>("AddSkuToName")
                    .HasColumnType("INTEGER");

                b.Property<bool>("Always23Vat")
                    .HasColumnType("INTEGER");

                b.Property<string>("ApiBaseUrl")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("ApiLimitPerMinute")
                    .HasColumnType("INTEGER");

                b.Property<int>("ApplicationType")
                    .HasColumnType("INTEGER");

                b.Property<string>("BDO")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // A primitive collection is one TEXT column holding a JSON array. IsRequired makes
                // the column NOT NULL, so an empty list is stored as "[]", never as NULL.
                b.PrimitiveCollection<string>("DailyReportDays")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<bool>("DailyReportEnabled")
                    .HasColumnType("INTEGER");

                b.Property<bool>("DailyReportOnlyIfDocumentsFiscalized")
                    .HasColumnType("INTEGER");

                // SQLite has no time type, so the TimeSpan is stored as text.
                b.Property<TimeSpan>("DailyReportTime")
                    .HasColumnType("TEXT");

                b.Property<string>("DbName")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("DbPassword")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("DbServer")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("DbUser")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<bool>("DontUpdateNumberInOms")
                    .HasColumnType("INTEGER");

                b.PrimitiveCollection<string>("ERPEmailDeliveryDocumentCreators")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<bool>("ERPGetOrderNumberFromNotes")
                    .HasColumnType("INTEGER");

                b.PrimitiveCollection<string>("ERPPrintOnlyDocumentCreators")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // With no IsRequired and a nullable DateTime, this column accepts NULL when no
                // start date is set.
                b.Property<DateTime?>("ERPStartDate")
                    .HasColumnType("TEXT");

                b.Property<bool>("ERPStripNonNumericFromOrderNumber")
                    .HasColumnType("INTEGER");

                b.Property<string>("EmailBodyTemplate")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("EmailFromAddress")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("EmailFromName")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("EmailSmtpHost")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("EmailSmtpPassword")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("EmailSmtpPort")
                    .HasColumnType("INTEGER");

                b.Property<bool>("EmailSmtpUseSsl")
                    .HasColumnType("INTEGER");

                b.Property<string>("EmailSmtpUser")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("EmailSubjectTemplate")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("ErpProvider")
                    .HasColumnType("INTEGER");

                b.Property<int>("ErpReceiptDelay")
                    .HasColumnType("INTEGER");

                b.Property<int>("ErrorStatus")
                    .HasColumnType("INTEGER");

                b.Property<int>("ErrorTextFieldId")
                    .HasColumnType("INTEGER");

                b.Property<int>("FileExtraFieldIdForJSON")
                    .HasColumnType("INTEGER");

                b.Property<int>("FileExtraFieldIdForVisualisation")
                    .HasColumnType("INTEGER");

                b.Property<int>("FooterType")
                    .HasColumnType("INTEGER");

                b.Property<int>("GetReceiptsIntervalInSecconds")
                    .HasColumnType("INTEGER");

                b.Property<string>("LicenseKey")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.PrimitiveCollection<string>("OMSEmailDeliverySeriesIds")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.PrimitiveCollection<string>("OMSPrintOnlySeriesIds")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // This entry and the next record the two columns Up adds. Their required TEXT
                // mapping is why Up supplies "[]" as the default.
                b.PrimitiveCollection<string>("PackagingNamePrefixes")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.PrimitiveCollection<string>("PackagingSkuPrefixes")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<bool>("PauseFiscalizationAfterDailyReport")
                    .HasColumnType("INTEGER");

                b.Property<bool>("PrintOnlyOneReceipt")
                    .HasColumnType("INTEGER");

                b.PrimitiveCollection<string>("SelectedDocumentCreators")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.PrimitiveCollection<string>("SelectedDocumentTypes")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.PrimitiveCollection<string>("SelectedWarehouseIds")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("SeriesId")
                    .HasColumnType("INTEGER");

                b.Property<bool>("StartFiscalization")
                    .HasColumnType("INTEGER");

                b.Property<bool>("StoreImagesInDatabase")
                    .HasColumnType("INTEGER");

                b.Property<bool>("StoreInDatabase")
                    .HasColumnType("INTEGER");

                b.Property<int>("StoreInDatabaseForDays")
                    .HasColumnType("INTEGER");

                b.Property<int>("SuccessStatus")
                    .HasColumnType("INTEGER");

                b.Property<string>("TokenAPI")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<bool>("VatExempt")
                    .HasColumnType("INTEGER");

                b.Property<bool>("WindowsAuth")
                    .HasColumnType("INTEGER");

                // Id is the only key, so each settings row is identified by it alone.
                b.HasKey("Id");

                // The null schema argument reflects that SQLite has no schemas; only the table
                // name is used.
                b.ToTable("FiscalUserSettings", (string)null);
            });

        modelBuilder.Entity("FenteBex.Printers.Models.DailyReportHistory", b =>
            {
                // Same key scheme as the settings table: a database-assigned integer.
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                // ErrorMessage and PrinterSerialNumber lack IsRequired, so either may be NULL, for
                // example a successful report with no error text.
                b.Property<string>("ErrorMessage")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("PrintedAt")
                    .HasColumnType("TEXT");

                b.Property<string>("PrinterSerialNumber")
                    .HasColumnType("TEXT");

                b.Property<bool>("Success")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.ToTable("DailyReportHistory", (string)null);
            });

        modelBuilder.Entity("FenteBex.Printers.Models.Receipt", b =>
            {
                // ReceiptId is a string key with no value generation, so whoever inserts a receipt
                // must supply a unique id.
                b.Property<string>("ReceiptId")
                    .HasColumnType("TEXT");

                b.Property<string>("BuyerEmail")
                    .HasColumnType("TEXT");

                b.Property<bool>("BypassEParagon")
                    .HasColumnType("INTEGER");

                // DateTime values are stored as TEXT in SQLite. The indexes declared below on this
                // column and FiscalizationDate apply to that text form.
                b.Property<DateTime>("DateAdd")
                    .HasColumnType("TEXT");

                b.Property<bool>("EmailDelivery")
                    .HasColumnType("INTEGER");

                // EmailSentAt and EmailSentError are optional, so a receipt not yet e-mailed keeps
                // both NULL.
                b.Property<DateTime?>("EmailSentAt")
                    .HasColumnType("TEXT");

                b.Property<string>("EmailSentError")
                    .HasColumnType("TEXT");

                b.Property<string>("FiscalId")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("FiscalizationDate")
                    .HasColumnType("TEXT");

                b.Property<string>("Nip")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("OrderNumber")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("PaymentMethod")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("PrinterEreceiptResponse")
                    .HasColumnType("TEXT");

                b.Property<string>("ReceiptFullNr")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("SeriesId")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // The key is the string ReceiptId, which the product rows below use as their
                // foreign key.
                b.HasKey("ReceiptId");

                // These two indexes support lookups and ordering by date added and by
                // fiscalization date without scanning the whole table.
                b.HasIndex("DateAdd");

                b.HasIndex("FiscalizationDate");

                b.ToTable("Receipts", (string)null);
            });

        modelBuilder.Entity("FenteBex.Printers.Models.ReceiptProduct", b =>
            {
                // Product rows use a 64-bit key, also assigned by the database on insert.
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<string>("Ean")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // Matches the IsPackaging column added in Up. A non-nullable bool needs no
                // IsRequired because it cannot hold null.
                b.Property<bool>("IsPackaging")
                    .HasColumnType("INTEGER");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // Decimals are stored as TEXT because SQLite has no exact decimal type. A numeric
                // column would round values through floating point.
                b.Property<decimal>("PriceBrutto")
                    .HasColumnType("TEXT");

                b.Property<decimal>("Quantity")
                    .HasColumnType("TEXT");

                // Required, so every product row must name a receipt. The index declared below
                // speeds loading all products of one receipt.
                b.Property<string>("ReceiptId")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Sku")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<decimal>("TaxRate")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("ReceiptId");

                // The product table name matches the one Up alters.
                b.ToTable("ReceiptProducts", (string)null);
            });

        modelBuilder.Entity("FenteBex.Printers.PrinterConnectionDetails", b =>
            {
                // Printer connection rows use the same database-assigned integer key.
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<string>("CashierName")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("ConnectionType")
                    .HasColumnType("INTEGER");

                b.Property<int>("Handshake")
                    .HasColumnType("INTEGER");

                b.Property<string>("IpAddress")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("IpPort")
                    .HasColumnType("INTEGER");

                b.Property<string>("MachineNumber")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("MaxLineLength")
                    .HasColumnType("INTEGER");

                b.Property<int>("PrinterProtocol")
                    .HasColumnType("INTEGER");

                b.Property<string>("SerialNumber")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("SerialPort")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int>("SerialPortSpeed")
                    .HasColumnType("INTEGER");

                // eParagonActive is a bool column; the eParagonServer text beside it is required,
                // so it is never NULL even when the option is off.
                b.Property<bool>("eParagonActive")
                    .HasColumnType("INTEGER");

                b.Property<string>("eParagonServer")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("PrinterConnectionDetails", (string)null);
            });

        // The relationship is declared in a second block after all tables are defined. Each
        // product must belong to one Receipt through ReceiptId, and deleting a receipt also
        // deletes its products.
        modelBuilder.Entity("FenteBex.Printers.Models.ReceiptProduct", b =>
            {
                b.HasOne("FenteBex.Printers.Models.Receipt", "Receipt")
                    .WithMany("Products")
                    .HasForeignKey("ReceiptId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Receipt");
            });

        // This gives Receipt its Products collection, the inverse side of the relationship above,
        // so both ends are navigable.
        modelBuilder.Entity("FenteBex.Printers.Models.Receipt", b =>
            {
                b.Navigation("Products");
            });
#pragma warning restore 612, 618
    }
}
