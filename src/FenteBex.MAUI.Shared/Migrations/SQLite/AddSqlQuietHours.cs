/*
 * Adds a quiet-hours setting to the SQLite settings table as three columns: an on/off flag plus a
 * start and an end time of day. Up adds the columns with fixed defaults, so rows already in
 * FiscalUserSettings stay valid under NOT NULL. Down drops the same three columns.
 * BuildTargetModel records the full model as it stands after Up, covering the settings, receipt,
 * product, report-history and printer tables. EF Core runs Up or Down in migration order, matched
 * to ApplicationDbContext through the class attributes.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using FenteBex.MAUI.Shared.Data;

#nullable disable

namespace FenteBex.MAUI.Shared.Migrations.SQLite
{
    /// <summary>
    /// The DbContext attribute binds this migration to ApplicationDbContext. The Migration
    /// attribute gives the id that EF Core sorts by and writes to its history table once Up
    /// succeeds. Changing that id makes EF treat the migration as new and unapplied, so it would
    /// try to add columns that already exist.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260612110830_AddSqlQuietHours")]
    public class AddSqlQuietHours : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Bools are stored in SQLite as INTEGER 0 or 1. NOT NULL with a default of false means
            // every existing settings row starts with quiet hours switched off.
            migrationBuilder.AddColumn<bool>(
                name: "SqlQuietHoursEnabled",
                table: "FiscalUserSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // TimeSpan maps to TEXT here. The zero default fills existing rows with midnight, so
            // start and end are equal until someone edits them. How an equal start and end is read
            // is left to the code that uses these settings.
            migrationBuilder.AddColumn<TimeSpan>(
                name: "SqlQuietHoursEnd",
                table: "FiscalUserSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: new TimeSpan(0, 0, 0, 0, 0));

            // This has the same shape as the end column. The three AddColumn calls do not depend
            // on each other, so their order carries no meaning.
            migrationBuilder.AddColumn<TimeSpan>(
                name: "SqlQuietHoursStart",
                table: "FiscalUserSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: new TimeSpan(0, 0, 0, 0, 0));
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down reverses Up column by column. Any quiet-hours values saved after Up are lost,
            // and rolling back and then forward again restores only the defaults of false and
            // midnight.
            migrationBuilder.DropColumn(
                name: "SqlQuietHoursEnabled",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "SqlQuietHoursEnd",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "SqlQuietHoursStart",
                table: "FiscalUserSettings");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // The ProductVersion annotation records which EF Core build generated this model. It
            // is metadata only and creates no column.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.7");

            // Entities are named by string rather than by CLR type, so this model stays fixed even
            // if the classes change later. It must list the three new properties with the same
            // types and column types that Up creates, or the recorded model and the real schema
            // disagree.
            modelBuilder.Entity("FenteBex.Printers.FiscalUserSettings", b =>
                {
                    // The key is an INTEGER generated on insert, so new rows get their id from the
                    // database rather than from the caller.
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

                    b.Property<bool>("ApiEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ApiLimitPerMinute")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ApplicationType")
                        .HasColumnType("INTEGER");

                    b.Property<string>("BDO")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // A PrimitiveCollection of strings is stored as one TEXT column that holds the
                    // whole list as JSON, not as a child table. IsRequired makes the column NOT
                    // NULL, so an empty list is saved as an empty JSON array rather than as null.
                    b.PrimitiveCollection<string>("DailyReportDays")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("DailyReportEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("DailyReportOnlyIfDocumentsFiscalized")
                        .HasColumnType("INTEGER");

                    // TimeSpan values, such as this one and the quiet-hours pair, are kept as
                    // TEXT, the same storage that Up gives the new columns.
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

                    // This nullable DateTime is the only optional column in this entity. A missing
                    // value is stored as NULL, unlike the required strings and collections around
                    // it.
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

                    // These three entries mirror exactly what Up adds. They carry no default here,
                    // because the defaults appear only in the AddColumn calls.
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

                    b.HasKey("Id");

                    // Passing a null schema leaves the table name unqualified, which suits SQLite
                    // because it has no schemas.
                    b.ToTable("FiscalUserSettings", (string)null);
                });

            // ErrorMessage and PrinterSerialNumber are optional in report history because they are
            // not marked IsRequired. PrintedAt and Success are NOT NULL.
            modelBuilder.Entity("FenteBex.Printers.Models.DailyReportHistory", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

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

            // Receipts are keyed by their string ReceiptId with no value generation. The caller
            // must therefore supply a unique id before saving, and a duplicate id fails on insert.
            modelBuilder.Entity("FenteBex.Printers.Models.Receipt", b =>
                {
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

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("ReceiptId");

                    // Separate indexes on DateAdd and FiscalizationDate support lookups and range
                    // filters on either date without scanning the whole table.
                    b.HasIndex("DateAdd");

                    b.HasIndex("FiscalizationDate");

                    b.ToTable("Receipts", (string)null);
                });

            // Products use a long key generated on insert. Each product points back to its receipt
            // through ReceiptId, which is required and indexed so a receipt's lines can be found
            // quickly.
            modelBuilder.Entity("FenteBex.Printers.Models.ReceiptProduct", b =>
                {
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

                    // SQLite has no native decimal type, so decimal is stored as TEXT, as are
                    // Quantity and TaxRate below.
                    b.Property<decimal>("PriceBrutto")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Quantity")
                        .HasColumnType("TEXT");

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

                    b.ToTable("ReceiptProducts", (string)null);
                });

            // Every printer connection field, for both IP and serial connections, is a required
            // column. A row therefore holds both sets of values whichever ConnectionType it uses.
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

                    b.Property<bool>("eParagonActive")
                        .HasColumnType("INTEGER");

                    b.Property<string>("eParagonServer")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("PrinterConnectionDetails", (string)null);
                });

            // Relationships are declared in a second pass, after every entity's properties, so
            // both ends already exist when the foreign key is set up.
            modelBuilder.Entity("FenteBex.Printers.Models.ReceiptProduct", b =>
                {
                    // Each product must belong to exactly one receipt through the required
                    // ReceiptId. DeleteBehavior.Cascade removes a receipt's products when that
                    // receipt is deleted.
                    b.HasOne("FenteBex.Printers.Models.Receipt", "Receipt")
                        .WithMany("Products")
                        .HasForeignKey("ReceiptId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Receipt");
                });

            // Products is the collection side of the same relationship and gives a Receipt direct
            // access to its product lines.
            modelBuilder.Entity("FenteBex.Printers.Models.Receipt", b =>
                {
                    b.Navigation("Products");
                });
#pragma warning restore 612, 618
        }
    }
}
