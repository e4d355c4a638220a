/*
 * Removes the PersonalizationLicenseKey and StopFiscalizationOnPersonalizationExpiry columns from
 * the FiscalUserSettings table in the application's SQLite database, and puts them back when the
 * migration is rolled back. EF Core runs Up when the database is moved forward past this migration
 * and Down when it is moved back before it. The Migration attribute's id fixes this migration's
 * place among the other ApplicationDbContext migrations, because EF Core applies migrations in id
 * order. BuildTargetModel describes the whole model as it stands once Up has run, so its
 * FiscalUserSettings entity already lacks the two dropped properties.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace FenteBex.MAUI.Shared.Migrations.SQLite;

/// <inheritdoc />
[DbContext(typeof(global::FenteBex.MAUI.Shared.Data.ApplicationDbContext))]
[Migration("20260615183023_RemovePersonalizationKeyAndExpiry")]
public class RemovePersonalizationKeyAndExpiry : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The two columns are dropped one after the other, and Down re-adds them in the same
        // order. Any values stored in these columns are discarded here, and Down cannot bring them
        // back.
        migrationBuilder.DropColumn(
            name: "PersonalizationLicenseKey",
            table: "FiscalUserSettings");

        // After this step no FiscalUserSettings row holds the expiry flag. The target model below
        // has no property for it either, so code that maps this entity must not refer to it.
        migrationBuilder.DropColumn(
            name: "StopFiscalizationOnPersonalizationExpiry",
            table: "FiscalUserSettings");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The column comes back as NOT NULL TEXT, so every existing row needs a value. Each row
        // gets the empty string, not the key it held before Up ran.
        migrationBuilder.AddColumn<string>(
            name: "PersonalizationLicenseKey",
            table: "FiscalUserSettings",
            type: "TEXT",
            nullable: false,
            defaultValue: "");

        // The bool is stored in an INTEGER column, and existing rows get false (0). After a
        // rollback, no row has this switch on until it is set again.
        migrationBuilder.AddColumn<bool>(
            name: "StopFiscalizationOnPersonalizationExpiry",
            table: "FiscalUserSettings",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);
    }

    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        // Records which EF Core version produced this model. It is metadata only and creates no
        // schema.
        modelBuilder
            .HasAnnotation("ProductVersion", "10.0.7");

        // Entities are named by their CLR type name as a string, so the model does not depend on
        // the classes keeping their current shape. Property names here also serve as column names,
        // spelling included, and they must match the properties of the mapped class.
        modelBuilder.Entity("FenteBex.Printers.FiscalUserSettings", b =>
            {
                // This integer key uses ValueGeneratedOnAdd, so on SQLite the database assigns the
                // value at insert time. New entities should leave Id at 0 and read it back after
                // saving.
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                // Each bool property is stored as INTEGER holding 0 or 1, because SQLite has no
                // separate boolean type.
                b.Property<bool>("AddPtuLetter")
                    .HasColumnType("INTEGER");

                b.Property<bool>("AddSkuToName")
                    .HasColumnType("INTEGER");

                b.Property<bool>("Always23Vat")
                    .HasColumnType("INTEGER");

                // IsRequired makes the string column NOT NULL, so saving an entity with a null
                // here fails. Strings without IsRequired, such as those in DailyReportHistory, may
                // be NULL.
                b.Property<string>("ApiBaseUrl")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<bool>("ApiEnabled")
                    .HasColumnType("INTEGER");

                b.Property<int>("ApiLimitPerMinute")
                    .HasColumnType("INTEGER");

                b.Property<int>("ApplicationType")
                    .HasColumnType("INTEGER");

                b.Property<string>("BDO")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("CompanyLogoBase64")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // A primitive collection of strings is kept in one TEXT column that EF Core
                // serializes as JSON. The whole list is therefore read and written as a single
                // value and is not stored as separate rows.
                b.PrimitiveCollection<string>("DailyReportDays")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<bool>("DailyReportEnabled")
                    .HasColumnType("INTEGER");

                b.Property<bool>("DailyReportOnlyIfDocumentsFiscalized")
                    .HasColumnType("INTEGER");

                // TimeSpan values are stored in TEXT columns, and the provider converts them on
                // every read and write.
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

                b.Property<bool>("ERPSkipInvoicesWithNip")
                    .HasColumnType("INTEGER");

                // This DateTime is nullable, so an unset start date is stored as NULL rather than
                // as a default date.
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

                // LicenseKey remains after the personalization key is dropped. It is a separate
                // NOT NULL TEXT column.
                b.Property<string>("LicenseKey")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.PrimitiveCollection<string>("OMSEmailDeliverySeriesIds")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.PrimitiveCollection<string>("OMSPrintOnlySeriesIds")
                    .IsRequired()
                    .HasColumnType("TEXT");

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

                // The quiet-hours switch and its start and end times are three independent
                // columns. The schema does not relate them, so an end time earlier than the start
                // time can be stored.
                b.Property<bool>("SqlQuietHoursEnabled")
                    .HasColumnType("INTEGER");

                b.Property<TimeSpan>("SqlQuietHoursEnd")
                    .HasColumnType("TEXT");

                b.Property<TimeSpan>("SqlQuietHoursStart")
                    .HasColumnType("TEXT");

                b.Property<bool>("StartFiscalization")
                    .HasColumnType("INTEGER");

                b.Property<bool>("StoreImagesInDatabase")
                    .HasColumnType("INTEGER");

                b.Property<bool>("StoreInDatabase")
                    .HasColumnType("INTEGER");

                b.Property<int>("StoreInDatabaseForDays")
                    .HasColumnType("INTEGER");

                b.Property<bool>("SubiektDetectPackagingByProductType")
                    .HasColumnType("INTEGER");

                b.Property<bool>("SubiektMarkInvoicesAsFP")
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

                // Id is the single-column primary key of FiscalUserSettings.
                b.HasKey("Id");

                // A null schema leaves the table in the default schema, since SQLite has no
                // schemas.
                b.ToTable("FiscalUserSettings", (string)null);
            });

        modelBuilder.Entity("FenteBex.Printers.Models.DailyReportHistory", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                // ErrorMessage and PrinterSerialNumber have no IsRequired call, so a history row
                // may leave either one NULL, for example a successful print with no error text.
                b.Property<string>("ErrorMessage")
                    .HasColumnType("TEXT");

                // PrintedAt is a non-nullable DateTime, so every history row carries a print time.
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
                // ReceiptId is a string primary key with no value generation. Callers must supply
                // a unique id before inserting, and an insert with an id that already exists
                // fails.
                b.Property<string>("ReceiptId")
                    .HasColumnType("TEXT");

                b.Property<string>("BuyerEmail")
                    .HasColumnType("TEXT");

                b.Property<bool>("BypassEParagon")
                    .HasColumnType("INTEGER");

                b.Property<DateTime>("DateAdd")
                    .HasColumnType("TEXT");

                b.Property<bool>("EmailDelivery")
                    .HasColumnType("INTEGER");

                // EmailSentAt and EmailSentError are both nullable, so a receipt whose email was
                // never attempted simply has NULL in each.
                b.Property<DateTime?>("EmailSentAt")
                    .HasColumnType("TEXT");

                b.Property<string>("EmailSentError")
                    .HasColumnType("TEXT");

                b.Property<string>("FiscalId")
                    .HasColumnType("TEXT");

                // FiscalizationDate is non-nullable, so a receipt that has not been fiscalized
                // still needs some DateTime value in this column.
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

                b.Property<string>("Source")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.HasKey("ReceiptId");

                // The indexes on DateAdd and FiscalizationDate let queries filter or sort receipts
                // by either date without scanning the whole table.
                b.HasIndex("DateAdd");

                b.HasIndex("FiscalizationDate");

                b.ToTable("Receipts", (string)null);
            });

        modelBuilder.Entity("FenteBex.Printers.Models.ReceiptProduct", b =>
            {
                // This Id is a long but is still stored as INTEGER, because SQLite integers are
                // 64-bit and hold the wider range.
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<string>("Ean")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<bool>("IsPackaging")
                    .HasColumnType("INTEGER");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasColumnType("TEXT");

                // Decimal values go into TEXT columns, which keeps their exact digits. For
                // example, 19.99 is stored as that text rather than as a floating-point REAL
                // approximation.
                b.Property<decimal>("PriceBrutto")
                    .HasColumnType("TEXT");

                b.Property<decimal>("Quantity")
                    .HasColumnType("TEXT");

                // ReceiptId is a required foreign-key column. The link to Receipt itself is
                // declared in a separate Entity block further down.
                b.Property<string>("ReceiptId")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Sku")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<decimal>("TaxRate")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                // The index on ReceiptId lets all products of one receipt be found without a full
                // table scan.
                b.HasIndex("ReceiptId");

                b.ToTable("ReceiptProducts", (string)null);
            });

        // IP and serial connection fields sit side by side in one row, and every string among them
        // is NOT NULL. A row therefore needs a value for each of them, even when ConnectionType
        // picks only one kind of connection.
        modelBuilder.Entity("FenteBex.Printers.PrinterConnectionDetails", b =>
            {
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

                // eParagonActive and eParagonServer keep their lowercase first letter as column
                // names, so the property names must match exactly.
                b.Property<bool>("eParagonActive")
                    .HasColumnType("INTEGER");

                b.Property<string>("eParagonServer")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("PrinterConnectionDetails", (string)null);
            });

        // Relationships are configured in later Entity blocks, after every entity and its keys
        // have been defined, so both ends exist before they are linked.
        modelBuilder.Entity("FenteBex.Printers.Models.ReceiptProduct", b =>
            {
                // Each product belongs to exactly one receipt. The foreign key is required, and
                // cascade delete removes all of a receipt's products when the receipt row is
                // deleted.
                b.HasOne("FenteBex.Printers.Models.Receipt", "Receipt")
                    .WithMany("Products")
                    .HasForeignKey("ReceiptId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // The Receipt navigation on ReceiptProduct is the reference end of the
                // relationship configured just above.
                b.Navigation("Receipt");
            });

        modelBuilder.Entity("FenteBex.Printers.Models.Receipt", b =>
            {
                // Products on Receipt is the collection end of the same relationship, so loading
                // it returns the products whose ReceiptId equals this receipt's key.
                b.Navigation("Products");
            });
#pragma warning restore 612, 618
    }
}
