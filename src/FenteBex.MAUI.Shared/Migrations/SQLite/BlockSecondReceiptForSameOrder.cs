/*
 * Moves an SQLite database for ApplicationDbContext one schema step forward or back through Entity
 * Framework Core migrations. Up adds a non-null boolean column to FiscalUserSettings, which
 * becomes true on rows that already exist, and adds a non-unique index on Receipts.OrderNumber.
 * Down removes both again, in the reverse order. BuildTargetModel describes every entity, key,
 * index and relationship as the model stands once Up has run. EF Core compares that description
 * with the live model to work out what the next migration must change. EF Core's migrator calls Up
 * or Down and records the migration id in its history table, so each step is applied once per
 * database.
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
    /// DbContext ties this migration to ApplicationDbContext, so only that context's migrator picks
    /// it up. The Migration id is stored in the history table once Up succeeds. Ids are compared as
    /// strings to set the order in which pending migrations run, so renaming it would make EF Core
    /// treat the step as not yet applied.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261106222418_BlockSecondReceiptForSameOrder")]
    public class BlockSecondReceiptForSameOrder : Migration
    {
        /// <summary>
        /// Schema changes run in the order written. The column and the index touch different
        /// tables, so neither step depends on the other having run first.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-null, so SQLite needs a value for rows already in the table. The
            // default of true fills it. For example, a database holding two FiscalUserSettings
            // rows has 1 in the new column of both rows after Up, because SQLite stores booleans
            // as INTEGER 0 or 1. Rows that EF Core inserts later carry whatever value the entity
            // holds, since the model below declares no default for this property.
            migrationBuilder.AddColumn<bool>(
                name: "BlockSecondReceiptForSameOrder",
                table: "FiscalUserSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);

            // The index is not marked unique. It speeds up lookups and filters on OrderNumber, but
            // the database still accepts several receipts with the same order number. Any blocking
            // of a second receipt has to happen in code that reads the new setting.
            migrationBuilder.CreateIndex(
                name: "IX_Receipts_OrderNumber",
                table: "Receipts",
                column: "OrderNumber");
        }

        /// <summary>
        /// Undoes Up in reverse order, so that a database moved up and then down returns to the
        /// schema it had before this migration.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index name must match the one created in Up exactly, or the drop targets an
            // index that does not exist and the downgrade fails.
            migrationBuilder.DropIndex(
                name: "IX_Receipts_OrderNumber",
                table: "Receipts");

            // Dropping the column discards each row's stored choice. Running Up again afterwards
            // does not restore earlier values: every row gets true again from the column default,
            // even one that was set to false before the downgrade.
            migrationBuilder.DropColumn(
                name: "BlockSecondReceiptForSameOrder",
                table: "FiscalUserSettings");
        }

        /// <summary>
        /// Describes the full model after this migration, not only the delta. EF Core uses it as
        /// the baseline when it diffs the model to build the next migration. Editing it by hand
        /// changes what the next diff contains, but it does not change this migration's Up or Down.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records which EF Core tooling version built this model description. It is metadata
            // only and creates no schema object.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.10");

            // API keys are held as a hash plus a short prefix, with optional usage and revocation
            // timestamps. Entities are referred to by their full type name as a string, so the
            // model can be described without loading the CLR types.
            modelBuilder.Entity("FenteBex.MAUI.Shared.Data.ApiKey", b =>
                {
                    // An int key with ValueGeneratedOnAdd on an INTEGER column lets SQLite assign
                    // the id on insert. The entity's Id stays 0 until SaveChanges returns the new
                    // value.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // The SQLite provider stores DateTime as TEXT. Comparisons and sorting on such
                    // columns in SQL therefore work on the text form rather than on numeric
                    // values.
                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    // SQLite does not enforce HasMaxLength on TEXT columns, so the 64-character
                    // limit exists in the model only. The database accepts longer strings unless
                    // something checks the length before saving.
                    b.Property<string>("KeyHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("KeyPrefix")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    // Nullable timestamps map to nullable TEXT columns. A null value means the
                    // event has not happened, which lets a key that was never used or never
                    // revoked carry no date at all.
                    b.Property<DateTime?>("LastUsedAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastUsedFrom")
                        .HasMaxLength(45)
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("RevokedAtUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The unique index makes the database reject a second ApiKeys row with the
                    // same KeyHash. SaveChanges then fails with a constraint error instead of
                    // storing a duplicate, and a lookup by hash can match at most one row.
                    b.HasIndex("KeyHash")
                        .IsUnique();

                    b.ToTable("ApiKeys");
                });

            // Settings live in one wide table. Each property is a column, with booleans and
            // enum-like ints stored as INTEGER and strings as TEXT. Required string properties
            // become non-null columns, so an unset string must be saved as an empty string rather
            // than null.
            modelBuilder.Entity("FenteBex.Printers.FiscalUserSettings", b =>
                {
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

                    b.Property<bool>("ApiRequireKey")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ApplicationType")
                        .HasColumnType("INTEGER");

                    b.Property<string>("BDO")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("BaselinkerEparagonTarget")
                        .HasColumnType("INTEGER");

                    // This entry matches the column that Up adds. The model sets no default value
                    // for it, so EF Core writes the entity's own value on every insert. The
                    // migration's default of true only covers rows that existed when the column
                    // was created.
                    b.Property<bool>("BlockSecondReceiptForSameOrder")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CompanyLogoBase64")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // PrimitiveCollection maps a list of strings to a single TEXT column, which EF
                    // Core fills with a JSON array. IsRequired makes the column non-null, so an
                    // empty list is saved as an empty JSON array rather than as null.
                    b.PrimitiveCollection<string>("DailyReportDays")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("DailyReportEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("DailyReportOnlyIfDocumentsFiscalized")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("DailyReportPrintIfMissed")
                        .HasColumnType("INTEGER");

                    // TimeSpan values are kept as TEXT in SQLite, so a time-of-day setting
                    // survives as text and EF Core converts it back when the row is read.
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

                    // Nullable DateTime settings allow no date at all. A null here is stored as
                    // NULL, not as a minimum date, so code reading the value has to handle the
                    // missing case.
                    b.Property<DateTime?>("ERPNipReceiptsFrom")
                        .HasColumnType("TEXT");

                    b.Property<string>("ERPOrderNumberSeparator")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.PrimitiveCollection<string>("ERPPrintOnlyDocumentCreators")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("ERPSkipInvoicesWithNip")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("ERPSkipOmsUploadForInvoices")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("ERPSkipWdtAndOssInvoices")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("ERPStartDate")
                        .HasColumnType("TEXT");

                    b.Property<bool>("ERPStripNonNumericFromOrderNumber")
                        .HasColumnType("INTEGER");

                    b.Property<string>("EReceiptLinkBrandHash")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EReceiptLinkBrandId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("EReceiptLinkBrandVersion")
                        .HasColumnType("INTEGER");

                    b.Property<int>("EReceiptLinkDelivery")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("EReceiptLinkEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<string>("EReceiptLinkLogoBase64")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("EReceiptLinkOmsFieldId")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("EReceiptLinkOmsWriteEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<int>("EReceiptLinkStorage")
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

                    b.Property<bool>("EparagonUseBackupServer")
                        .HasColumnType("INTEGER");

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

                    b.Property<DateTime?>("PauseAfterDailyReportResumedAt")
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

                    // Only the Id is a key, and the table declares no other indexes. Queries on
                    // any setting column therefore scan the table, which stays cheap only while
                    // the table holds few rows.
                    b.HasKey("Id");

                    b.ToTable("FiscalUserSettings");
                });

            // Daily reports store parsed totals and counts together with the raw response text.
            // Amounts use decimal and rate breakdowns are kept as JSON strings.
            modelBuilder.Entity("FenteBex.Printers.Models.DailyReport", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // HasPrecision(18, 2) describes the amounts, but the SQLite provider stores
                    // decimals as TEXT. SQLite enforces neither the precision nor the scale, so
                    // values keep whatever digits they were saved with.
                    b.Property<decimal>("CancelledAmount")
                        .HasPrecision(18, 2)
                        .HasColumnType("TEXT");

                    b.Property<int>("CancelledCount")
                        .HasColumnType("INTEGER");

                    // The three-character limit is a model constraint only, because SQLite stores
                    // the TEXT column without checking its length.
                    b.Property<string>("Currency")
                        .IsRequired()
                        .HasMaxLength(3)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("GrossTotal")
                        .HasPrecision(18, 2)
                        .HasColumnType("TEXT");

                    b.Property<int>("InvoiceCount")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("InvoiceGross")
                        .HasPrecision(18, 2)
                        .HasColumnType("TEXT");

                    b.Property<string>("InvoiceRatesJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("NonFiscalCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("OriginalDocument")
                        .HasColumnType("TEXT");

                    // bool? gives three states. NULL stays distinct from false, so a report whose
                    // paper printing is unknown is not recorded as not printed.
                    b.Property<bool?>("PaperPrinted")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PrinterUniqueNumber")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<int>("Protocol")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RatesJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("RawResponse")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ReadAt")
                        .HasColumnType("TEXT");

                    b.Property<int>("ReceiptCount")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("ReportAt")
                        .HasColumnType("TEXT");

                    b.Property<int>("ReportNumber")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("SalesFrom")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("SalesTo")
                        .HasColumnType("TEXT");

                    b.Property<string>("Signature")
                        .HasColumnType("TEXT");

                    b.Property<int>("Source")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("TaxComputed")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("TaxTotal")
                        .HasPrecision(18, 2)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The ReportAt index serves queries that filter or sort reports by their
                    // report time without scanning every row.
                    b.HasIndex("ReportAt");

                    // This composite unique index allows a report number to repeat across printers
                    // but not within one printer. For example, printer A with report 5 and printer
                    // B with report 5 can both be stored, while a second A with report 5 makes
                    // SaveChanges fail with a constraint error.
                    b.HasIndex("PrinterUniqueNumber", "ReportNumber")
                        .IsUnique();

                    b.ToTable("DailyReports");
                });

            // Each row logs one daily report print attempt with its time, outcome and optional
            // error text. No index covers PrintedAt, so queries by date scan the table.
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

                    b.ToTable("DailyReportHistory");
                });

            // Receipts carry order data plus several groups of nullable retry, error and timestamp
            // columns that track delivery steps for each receipt.
            modelBuilder.Entity("FenteBex.Printers.Models.Receipt", b =>
                {
                    // The primary key is a string with no value generation. The caller must set
                    // ReceiptId before saving, and reusing an existing id makes the insert fail on
                    // the key.
                    b.Property<string>("ReceiptId")
                        .HasColumnType("TEXT");

                    b.Property<string>("BuyerEmail")
                        .HasColumnType("TEXT");

                    b.Property<bool>("BypassEParagon")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("DateAdd")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ElzabErrorReportedAt")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("ElzabExpectedTotal")
                        .HasPrecision(18, 2)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ElzabExpiredAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ElzabFirstPendingAt")
                        .HasColumnType("TEXT");

                    b.Property<int?>("ElzfenteBexDay")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ElzabLastError")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ElzabNextRetryAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("ElzabPendingJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("ElzabPrinterIdentity")
                        .HasColumnType("TEXT");

                    b.Property<int?>("ElzabReceiptNo")
                        .HasColumnType("INTEGER");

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

                    b.Property<string>("LinkError")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LinkFirstFailedAt")
                        .HasColumnType("TEXT");

                    b.Property<bool>("LinkMailWaiting")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("LinkNextRetryAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("LinkObjectKey")
                        .HasColumnType("TEXT");

                    b.Property<string>("LinkOmsError")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LinkOmsFirstFailedAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LinkOmsNextRetryAt")
                        .HasColumnType("TEXT");

                    b.Property<int>("LinkOmsRetryCount")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("LinkOmsWrittenAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("LinkPendingFile")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LinkRequestedAt")
                        .HasColumnType("TEXT");

                    b.Property<int>("LinkRetryCount")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("LinkRevokedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("LinkSecret")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LinkUploadedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Nip")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // OrderNumber is required, so every receipt has a non-null order number.
                    // Several receipts can still share the same value.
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

                    // Keying on ReceiptId rather than on a generated integer means that
                    // ReceiptProducts reference receipts by that same string value.
                    b.HasKey("ReceiptId");

                    b.HasIndex("DateAdd");

                    // Indexes on the next-retry timestamps let queries that pick receipts due for
                    // another attempt, by comparing these columns with the current time, avoid a
                    // full scan.
                    b.HasIndex("ElzabNextRetryAt");

                    b.HasIndex("FiscalizationDate");

                    b.HasIndex("LinkNextRetryAt");

                    b.HasIndex("LinkOmsNextRetryAt");

                    // This index is the one created by Up in this migration. It is non-unique,
                    // which matches the Up call.
                    b.HasIndex("OrderNumber");

                    b.ToTable("Receipts");
                });

            // Receipt line items, one row per product on a receipt, linked to the receipt through
            // ReceiptId.
            modelBuilder.Entity("FenteBex.Printers.Models.ReceiptProduct", b =>
                {
                    // A long key with ValueGeneratedOnAdd still maps to SQLite INTEGER, which
                    // holds 64-bit values, so line ids do not overflow the column.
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

                    // Unlike the daily report amounts, these decimals declare no precision. Stored
                    // as TEXT, they keep whatever scale the value had when it was saved.
                    b.Property<decimal>("PriceBrutto")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Quantity")
                        .HasColumnType("TEXT");

                    // ReceiptId is a required string, so every line item must name a receipt. The
                    // relationship below makes it a foreign key to Receipts.
                    b.Property<string>("ReceiptId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Sku")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("TaxRate")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Indexing the foreign key speeds up loading a receipt's Products and finding
                    // child rows during cascade deletes.
                    b.HasIndex("ReceiptId");

                    b.ToTable("ReceiptProducts");
                });

            // Each settings change is stored as a diff and a full snapshot, both as JSON text,
            // along with who made the change, where and when.
            modelBuilder.Entity("FenteBex.Printers.Models.SettingsHistory", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("ChangeCount")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("ChangedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("ChangedBy")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("DiffJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("InstanceName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("MachineName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Origin")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("RestoredFromChangedAt")
                        .HasColumnType("TEXT");

                    // RestoredFromId is a plain nullable int with no relationship declared. The
                    // database does not check that it points to an existing SettingsHistory row.
                    b.Property<int?>("RestoredFromId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SnapshotJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The ChangedAt index supports listing or filtering history entries by time
                    // without scanning the whole table.
                    b.HasIndex("ChangedAt");

                    b.ToTable("SettingsHistory");
                });

            // Printer connection settings cover both network and serial transport fields in one
            // row, with enum-like ints stored as INTEGER and every string column non-null.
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

                    b.Property<bool>("DailyReportPaperless")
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

                    b.ToTable("PrinterConnectionDetails");
                });

            // Relationships are declared after all entity blocks, so that both sides of each link
            // are already defined when the foreign key is configured.
            modelBuilder.Entity("FenteBex.Printers.Models.ReceiptProduct", b =>
                {
                    // Each product belongs to exactly one receipt through ReceiptId. Cascade
                    // delete removes a receipt's products together with the receipt, so deleting a
                    // receipt with three lines leaves no orphaned rows. IsRequired means a product
                    // cannot be saved without a receipt.
                    b.HasOne("FenteBex.Printers.Models.Receipt", "Receipt")
                        .WithMany("Products")
                        .HasForeignKey("ReceiptId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Exposes the Receipt navigation on ReceiptProduct, so a loaded line item can
                    // reach its parent receipt.
                    b.Navigation("Receipt");
                });

            // The matching Products collection on Receipt completes the two-way link that the
            // relationship above set up through WithMany.
            modelBuilder.Entity("FenteBex.Printers.Models.Receipt", b =>
                {
                    b.Navigation("Products");
                });
#pragma warning restore 612, 618
        }
    }
}
