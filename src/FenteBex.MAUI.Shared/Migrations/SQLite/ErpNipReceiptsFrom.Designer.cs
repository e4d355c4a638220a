using System;
using System.Text.Json;
using FenteBex.MAUI.Shared.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using FenteBex.Printers.Models;

#nullable disable

namespace FenteBex.MAUI.Shared.Migrations.SQLite
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261106172246_ErpNipReceiptsFrom")]
    partial class ErpNipReceiptsFrom
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // The tooling version that produced this model. EF Core compares models against this
            // snapshot when scaffolding the next migration, so the model should only be changed
            // through a new migration.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.10");

            // Entities are keyed by CLR type name as a string, so renaming or moving a class
            // changes this key even when the table stays the same.
            modelBuilder.Entity("FenteBex.MAUI.Shared.Data.ApiKey", b =>
                {
                    // An INTEGER primary key with ValueGeneratedOnAdd becomes a SQLite rowid
                    // alias, so the database assigns ids on insert.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAtUtc")
                        .HasColumnType("TEXT");

                    // The unique index below allows only one row per hash value. SQLite does not
                    // enforce the length limit, so it only takes effect in EF validation and the
                    // model.
                    b.Property<string>("KeyHash")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // Required with a max length of 8. SQLite keeps TEXT at any length, so longer
                    // values are not rejected by the database itself.
                    b.Property<string>("KeyPrefix")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastUsedAtUtc")
                        .HasColumnType("TEXT");

                    // Length 45 is the column limit in the model; SQLite will not truncate or
                    // reject longer text.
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

                    // Unique on the hash, so inserting a second key with the same hash fails with
                    // a constraint error instead of creating a duplicate.
                    b.HasIndex("KeyHash")
                        .IsUnique();

                    b.ToTable("ApiKeys");
                });

            // A single-table settings entity with no relationships. Every bool is stored as
            // INTEGER 0 or 1, which is why the backfill SQL tests a column against 1.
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

                    b.Property<string>("CompanyLogoBase64")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // A primitive collection is stored as one JSON array in a TEXT column. It is
                    // required, so an empty list is written as an empty array rather than null.
                    b.PrimitiveCollection<string>("DailyReportDays")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("DailyReportEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("DailyReportOnlyIfDocumentsFiscalized")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("DailyReportPrintIfMissed")
                        .HasColumnType("INTEGER");

                    // TimeSpan values are stored as text, so range checks and comparisons in raw
                    // SQL work on strings, not on durations.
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

                    // A JSON array in one TEXT column, like the other primitive collections. The
                    // database cannot index or constrain its individual entries.
                    b.PrimitiveCollection<string>("ERPEmailDeliveryDocumentCreators")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("ERPGetOrderNumberFromNotes")
                        .HasColumnType("INTEGER");

                    // The column added by this migration. It is nullable, and rows not skipping
                    // tax-ID invoices keep null after the upgrade.
                    b.Property<DateTime?>("ERPNipReceiptsFrom")
                        .HasColumnType("TEXT");

                    b.Property<string>("ERPOrderNumberSeparator")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.PrimitiveCollection<string>("ERPPrintOnlyDocumentCreators")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // The backfill of ERPNipReceiptsFrom reads this flag, so its INTEGER 0/1
                    // storage must stay as it is for that SQL to match.
                    b.Property<bool>("ERPSkipInvoicesWithNip")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("ERPSkipOmsUploadForInvoices")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("ERPSkipWdtAndOssInvoices")
                        .HasColumnType("INTEGER");

                    // Nullable date stored as TEXT. Ordering in SQL is textual, so it matches time
                    // order only while every value uses the same format.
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

                    // The property name is spelled as it appears here. Renaming it changes the
                    // column name and needs its own migration.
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

                    // Nullable timestamp, so rows that have never resumed keep null.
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

                    b.HasKey("Id");

                    b.ToTable("FiscalUserSettings");
                });

            // Daily fiscal report rows. The composite unique index below allows each report number
            // only once per printer.
            modelBuilder.Entity("FenteBex.Printers.Models.DailyReport", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Decimals are stored as TEXT in SQLite. The precision of 18,2 lives in the
                    // model, and the database does not enforce it.
                    b.Property<decimal>("CancelledAmount")
                        .HasPrecision(18, 2)
                        .HasColumnType("TEXT");

                    b.Property<int>("CancelledCount")
                        .HasColumnType("INTEGER");

                    // Three characters fits a three-letter currency code. SQLite does not enforce
                    // the length.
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

                    // Nullable bool, so it has three states: null is distinct from false (0) and
                    // true (1).
                    b.Property<bool?>("PaperPrinted")
                        .HasColumnType("INTEGER");

                    // Part of the unique key with ReportNumber. The 32-character limit exists only
                    // in the model.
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

                    // Indexed for lookups and ordering by report time. Because the value is stored
                    // as text, order follows the string format.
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

                    b.HasIndex("ReportAt");

                    // The pair must be unique. Reading the same report number twice from one
                    // printer violates the constraint, and the insert fails.
                    b.HasIndex("PrinterUniqueNumber", "ReportNumber")
                        .IsUnique();

                    b.ToTable("DailyReports");
                });

            // A stand-alone log table with no foreign keys and no indexes besides the primary key.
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

            // Receipts use a string primary key that the caller supplies. Nothing here generates
            // it, so every insert must set ReceiptId.
            modelBuilder.Entity("FenteBex.Printers.Models.Receipt", b =>
                {
                    // The text key is also the target of the ReceiptProducts foreign key, so
                    // changing its type affects both tables.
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

                    // A nullable decimal stored as TEXT, so null stays distinct from zero.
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

                    // Plain INTEGER counters with no default other than zero for new rows created
                    // through EF.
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

                    // Required, so a receipt without a tax ID must still store a non-null value
                    // rather than null.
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

                    // The five indexes below cover date and next-retry columns, so queries that
                    // filter or sort on them avoid a full table scan.
                    b.HasIndex("DateAdd");

                    // Indexes on nullable columns still hold rows where the value is null. SQLite
                    // sorts nulls first in ascending order.
                    b.HasIndex("ElzabNextRetryAt");

                    b.HasIndex("FiscalizationDate");

                    b.HasIndex("LinkNextRetryAt");

                    b.HasIndex("LinkOmsNextRetryAt");

                    b.ToTable("Receipts");
                });

            // Line items of a receipt. They depend on the Receipt through the required foreign key
            // configured below.
            modelBuilder.Entity("FenteBex.Printers.Models.ReceiptProduct", b =>
                {
                    // A long key is still a SQLite INTEGER rowid, since SQLite integers hold 64
                    // bits.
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

                    // Price, quantity and rate are decimals stored as TEXT without a declared
                    // precision. Unlike DailyReport amounts, there is no 18,2 setting here.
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

                    // Index on the foreign key, so loading the products of one receipt and cascade
                    // deletes avoid a scan.
                    b.HasIndex("ReceiptId");

                    b.ToTable("ReceiptProducts");
                });

            // An audit of settings changes. RestoredFromId is a plain nullable int with no foreign
            // key, so it can point to a row that has been deleted.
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

                    // Not linked by a relationship, so the database does not check that the
                    // referenced id exists.
                    b.Property<int?>("RestoredFromId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SnapshotJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ChangedAt");

                    b.ToTable("SettingsHistory");
                });

            // A stand-alone table with no relationships. Every field except Id is a required
            // value.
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

            // Relationships are configured after all entities have been declared, which is the
            // order the snapshot builder uses.
            modelBuilder.Entity("FenteBex.Printers.Models.ReceiptProduct", b =>
                {
                    // Required with cascade delete, so deleting a Receipt also deletes its
                    // products, and a product cannot exist without a receipt.
                    b.HasOne("FenteBex.Printers.Models.Receipt", "Receipt")
                        .WithMany("Products")
                        .HasForeignKey("ReceiptId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Receipt");
                });

            // The inverse navigation for the relationship above. It has no column of its own.
            modelBuilder.Entity("FenteBex.Printers.Models.Receipt", b =>
                {
                    b.Navigation("Products");
                });
#pragma warning restore 612, 618
        }
    }
}
