/*
 * Extends the SQLite schema for emailing receipts. Up adds four columns to Receipts (a buyer
 * email, an email delivery flag, a send time and an error text). It also adds eleven columns to
 * FiscalUserSettings: SMTP connection values, sender and message templates, and two lists of ERP
 * document creators and OMS series ids for email delivery. Down drops the same fifteen columns, so
 * any values stored in them are lost on rollback. BuildTargetModel describes every entity as it
 * stands once Up has run, and its property types, nullability and column types must agree with the
 * columns Up adds.
 */
#nullable disable

using Microsoft.EntityFrameworkCore;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace FenteBex.MAUI.Shared.Migrations.SQLite
{
    /// <inheritdoc />
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(FenteBex.MAUI.Shared.Data.ApplicationDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20260508172637_AddEmailDelivery")]
    public class AddEmailDelivery : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so rows already in Receipts read NULL here after the
            // upgrade; the target model below maps it as a string without IsRequired, which
            // matches.
            migrationBuilder.AddColumn<string>(
                name: "BuyerEmail",
                table: "Receipts",
                type: "TEXT",
                nullable: true);

            // SQLite accepts ADD COLUMN with NOT NULL only when a non-null default is given; false
            // is written as 0 in this INTEGER column, so every receipt that existed before the
            // upgrade starts with this flag off.
            migrationBuilder.AddColumn<bool>(
                name: "EmailDelivery",
                table: "Receipts",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // The SQLite provider keeps DateTime values in a TEXT column; the column is nullable,
            // so rows that existed before this migration read NULL here.
            migrationBuilder.AddColumn<global::System.DateTime>(
                name: "EmailSentAt",
                table: "Receipts",
                type: "TEXT",
                nullable: true);

            // Nullable text with no default; existing receipts read NULL until a value is written.
            migrationBuilder.AddColumn<string>(
                name: "EmailSentError",
                table: "Receipts",
                type: "TEXT",
                nullable: true);

            // The default is an empty JSON array because the target model maps this property with
            // PrimitiveCollection, which keeps a list as JSON text in one column; existing
            // settings rows therefore load an empty list.
            migrationBuilder.AddColumn<string>(
                name: "ERPEmailDeliveryDocumentCreators",
                table: "FiscalUserSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: "[]");

            // This and the other required string columns below use an empty string as default,
            // which satisfies the NOT NULL rule for rows already in FiscalUserSettings.
            migrationBuilder.AddColumn<string>(
                name: "EmailBodyTemplate",
                table: "FiscalUserSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "EmailFromAddress",
                table: "FiscalUserSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "EmailFromName",
                table: "FiscalUserSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "EmailSmtpHost",
                table: "FiscalUserSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "EmailSmtpPassword",
                table: "FiscalUserSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // NOT NULL integer, so existing settings rows read 0 here until another value is
            // saved.
            migrationBuilder.AddColumn<int>(
                name: "EmailSmtpPort",
                table: "FiscalUserSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Bool kept as 0 or 1 in an INTEGER column; existing rows start at 0, which loads as
            // false.
            migrationBuilder.AddColumn<bool>(
                name: "EmailSmtpUseSsl",
                table: "FiscalUserSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "EmailSmtpUser",
                table: "FiscalUserSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "EmailSubjectTemplate",
                table: "FiscalUserSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // Same JSON-list mapping and "[]" default as ERPEmailDeliveryDocumentCreators, so
            // existing rows load an empty list of series ids.
            migrationBuilder.AddColumn<string>(
                name: "OMSEmailDeliverySeriesIds",
                table: "FiscalUserSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: "[]");
        }

        /// <inheritdoc />
        protected override void Down(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Drops the Receipts columns first, then the FiscalUserSettings ones, exactly the
            // fifteen columns Up added; data written to them is discarded, and running Up again
            // restores only the defaults, not the old values.
            migrationBuilder.DropColumn(
                name: "BuyerEmail",
                table: "Receipts");

            migrationBuilder.DropColumn(
                name: "EmailDelivery",
                table: "Receipts");

            migrationBuilder.DropColumn(
                name: "EmailSentAt",
                table: "Receipts");

            migrationBuilder.DropColumn(
                name: "EmailSentError",
                table: "Receipts");

            // No index or foreign key in this model involves the settings columns, so the order of
            // these drops does not affect the result.
            migrationBuilder.DropColumn(
                name: "ERPEmailDeliveryDocumentCreators",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "EmailBodyTemplate",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "EmailFromAddress",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "EmailFromName",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "EmailSmtpHost",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "EmailSmtpPassword",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "EmailSmtpPort",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "EmailSmtpUseSsl",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "EmailSmtpUser",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "EmailSubjectTemplate",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "OMSEmailDeliverySeriesIds",
                table: "FiscalUserSettings");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(global::Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records the Entity Framework Core version as an annotation on the model; it creates
            // nothing in the database.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.3");

            // Entities are named here by their CLR type names as strings, not by type references.
            // In this entity, ints and bools map to INTEGER (bools as 0 or 1), and strings marked
            // IsRequired map to NOT NULL TEXT.
            modelBuilder.Entity("FenteBex.Printers.FiscalUserSettings", b =>
                {
                    // Key marked as generated on insert; in SQLite an INTEGER primary key takes
                    // the next rowid when no value is supplied.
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

                    // PrimitiveCollection stores a list of simple values as a JSON array in one
                    // TEXT column rather than in a separate table; each PrimitiveCollection in
                    // this entity works the same way.
                    b.PrimitiveCollection<string>("DailyReportDays")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("DailyReportEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("DailyReportOnlyIfDocumentsFiscalized")
                        .HasColumnType("INTEGER");

                    // The SQLite provider keeps TimeSpan values as TEXT.
                    b.Property<global::System.TimeSpan>("DailyReportTime")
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

                    // One of the two settings lists added by this migration, matching the "[]"
                    // default in Up; the other, OMSEmailDeliverySeriesIds, appears further down in
                    // alphabetical order.
                    b.PrimitiveCollection<string>("ERPEmailDeliveryDocumentCreators")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("ERPGetOrderNumberFromNotes")
                        .HasColumnType("INTEGER");

                    b.PrimitiveCollection<string>("ERPPrintOnlyDocumentCreators")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("ERPStartDate")
                        .HasColumnType("TEXT");

                    b.Property<bool>("ERPStripNonNumericFromOrderNumber")
                        .HasColumnType("INTEGER");

                    // The email properties from here to EmailSubjectTemplate are all required
                    // strings except EmailSmtpPort (int) and EmailSmtpUseSsl (bool), mirroring the
                    // NOT NULL columns Up creates with their empty-string, 0 and false defaults.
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

                    // Added by this migration; listed with IsRequired to match the NOT NULL "[]"
                    // column from Up.
                    b.PrimitiveCollection<string>("OMSEmailDeliverySeriesIds")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.PrimitiveCollection<string>("OMSPrintOnlySeriesIds")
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

                    b.HasKey("Id");

                    // The schema argument is null because SQLite has no schemas, so the table is
                    // addressed by its plain name.
                    b.ToTable("FiscalUserSettings", (string)null);
                });

            // DailyReportHistory is not changed by this migration; it appears because the target
            // model describes the whole context, not only the altered tables.
            modelBuilder.Entity("FenteBex.Printers.Models.DailyReportHistory", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("ErrorMessage")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("PrintedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("PrinterSerialNumber")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Success")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("DailyReportHistory", (string)null);
                });

            // Properties are listed alphabetically after the key, so the four new Receipt columns
            // sit among the existing ones rather than at the end.
            modelBuilder.Entity("FenteBex.Printers.Models.Receipt", b =>
                {
                    // String key without ValueGeneratedOnAdd, so every receipt needs its ReceiptId
                    // set by the application before insert; ReceiptProducts refer to it through
                    // their own ReceiptId column.
                    b.Property<string>("ReceiptId")
                        .HasColumnType("TEXT");

                    // Nullable string, matching the nullable TEXT column Up adds without a
                    // default.
                    b.Property<string>("BuyerEmail")
                        .HasColumnType("TEXT");

                    b.Property<bool>("BypassEParagon")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime>("DateAdd")
                        .HasColumnType("TEXT");

                    // Non-nullable bool, matching the NOT NULL INTEGER column with default 0 from
                    // Up.
                    b.Property<bool>("EmailDelivery")
                        .HasColumnType("INTEGER");

                    // Declared as DateTime?, so a NULL in EmailSentAt loads as null rather than as
                    // a default DateTime value.
                    b.Property<global::System.DateTime?>("EmailSentAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("EmailSentError")
                        .HasColumnType("TEXT");

                    b.Property<string>("FiscalId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("FiscalizationDate")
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

                    // A required string here, while FiscalUserSettings.SeriesId is an int; they
                    // are separate columns in separate tables and nothing in this model links
                    // them.
                    b.Property<string>("SeriesId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("ReceiptId");

                    b.ToTable("Receipts", (string)null);
                });

            modelBuilder.Entity("FenteBex.Printers.Models.ReceiptProduct", b =>
                {
                    // ReceiptProduct uses a long key generated on insert, unlike Receipt, whose
                    // string key comes from the application.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Ean")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // The SQLite provider stores decimals as TEXT, which keeps their exact digits;
                    // SQLite then compares these values as text, not as numbers.
                    b.Property<decimal>("PriceBrutto")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Quantity")
                        .HasColumnType("TEXT");

                    // Required foreign key column; the relationship set up near the end of this
                    // method ties it to Receipt.ReceiptId.
                    b.Property<string>("ReceiptId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Sku")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("TaxRate")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Index on the foreign key, so finding the products of one receipt can use the
                    // index instead of reading the whole ReceiptProducts table.
                    b.HasIndex("ReceiptId");

                    b.ToTable("ReceiptProducts", (string)null);
                });

            // Printer connection settings, unchanged by this migration and present only because
            // the target model covers every entity.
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

            modelBuilder.Entity("FenteBex.Printers.Models.ReceiptProduct", b =>
                {
                    // Each receipt has many products. The required foreign key means a product row
                    // cannot exist without its receipt. Cascade removes a receipt's products when
                    // that receipt is deleted.
                    b.HasOne("FenteBex.Printers.Models.Receipt", "Receipt")
                        .WithMany("Products")
                        .HasForeignKey("ReceiptId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    // Exposes the Receipt navigation on ReceiptProduct; its inverse, the Products
                    // collection, is declared on Receipt just below.
                    b.Navigation("Receipt");
                });

            modelBuilder.Entity("FenteBex.Printers.Models.Receipt", b =>
                {
                    // Receipt.Products holds the ReceiptProduct rows whose ReceiptId equals this
                    // receipt's key, completing the pair with the Receipt navigation above.
                    b.Navigation("Products");
                });
#pragma warning restore 612, 618
        }
    }
}
