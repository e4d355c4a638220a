using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using FenteBex.MAUI.Shared.Data;

#nullable disable

namespace FenteBex.MAUI.Shared.Migrations.SQLite
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261027092515_ElzabJwsPending")]
    partial class ElzabJwsPending
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // This snapshot describes the full model after this migration. The next migration is
            // computed as the difference from it, so hand edits here change what later migrations
            // generate.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.10");

            // Settings are kept in a single table. Enum-like settings are stored as INTEGER and
            // flags as 0/1 INTEGER.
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

                    // For these required strings, SaveChanges rejects a null but accepts an empty
                    // string.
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

                    b.Property<int>("BaselinkerEparagonTarget")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CompanyLogoBase64")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // A primitive collection is stored as JSON text in one column. Its items
                    // cannot be indexed or queried as separate rows.
                    b.PrimitiveCollection<string>("DailyReportDays")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("DailyReportEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("DailyReportOnlyIfDocumentsFiscalized")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("DailyReportPrintIfMissed")
                        .HasColumnType("INTEGER");

                    // TimeSpan values are stored as TEXT. Time-of-day comparisons in SQL therefore
                    // depend on the text format.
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

                    // Nullable, so a missing start date is stored as NULL rather than as a default
                    // date.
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

                    b.HasKey("Id");

                    // Passing a null schema is intended: SQLite has no schemas.
                    b.ToTable("FiscalUserSettings", (string)null);
                });

            modelBuilder.Entity("FenteBex.Printers.Models.DailyReport", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Amounts are stored as TEXT with precision 18 and scale 2 recorded. SQLite
                    // itself does not enforce the scale or do numeric ordering.
                    b.Property<decimal>("CancelledAmount")
                        .HasPrecision(18, 2)
                        .HasColumnType("TEXT");

                    b.Property<int>("CancelledCount")
                        .HasColumnType("INTEGER");

                    // The maximum length of 3 is recorded in the model but is not enforced by
                    // SQLite's TEXT type.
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

                    b.Property<bool?>("PaperPrinted")
                        .HasColumnType("INTEGER");

                    // The 32-character limit is not enforced by SQLite. This column is part of the
                    // unique index below.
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

                    // Indexed so that reports can be filtered or ordered by report time.
                    b.HasIndex("ReportAt");

                    // A single printer cannot store the same report number twice. Saving a
                    // duplicate pair fails when the insert reaches the database.
                    b.HasIndex("PrinterUniqueNumber", "ReportNumber")
                        .IsUnique();

                    b.ToTable("DailyReports", (string)null);
                });

            // Each print attempt is its own row, with no unique key besides Id. Repeated attempts
            // therefore all accumulate.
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

            modelBuilder.Entity("FenteBex.Printers.Models.Receipt", b =>
                {
                    // The key is a caller-supplied string and is not generated. Inserting an
                    // existing ReceiptId fails as a key conflict.
                    b.Property<string>("ReceiptId")
                        .HasColumnType("TEXT");

                    b.Property<string>("BuyerEmail")
                        .HasColumnType("TEXT");

                    b.Property<bool>("BypassEParagon")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("DateAdd")
                        .HasColumnType("TEXT");

                    // These Elzab columns are the ones the migration above adds. They must stay
                    // nullable here to match the database.
                    b.Property<DateTime?>("ElzabErrorReportedAt")
                        .HasColumnType("TEXT");

                    // Unlike the product prices below, this amount has precision 18 and scale 2
                    // recorded.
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

                    // The retry counters are non-nullable ints, so existing rows read them as 0.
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

                    // Required text is stored as TEXT NOT NULL. An empty string still satisfies
                    // the constraint.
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

                    // Each of the retry-time indexes below serves lookups of receipts whose next
                    // attempt is due. DateAdd and FiscalizationDate support date-range queries.
                    b.HasKey("ReceiptId");

                    b.HasIndex("DateAdd");

                    b.HasIndex("ElzabNextRetryAt");

                    b.HasIndex("FiscalizationDate");

                    b.HasIndex("LinkNextRetryAt");

                    b.HasIndex("LinkOmsNextRetryAt");

                    b.ToTable("Receipts", (string)null);
                });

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

                    // No precision is recorded for product amounts. The text keeps whatever scale
                    // the decimal had when it was written.
                    b.Property<decimal>("PriceBrutto")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Quantity")
                        .HasColumnType("TEXT");

                    // Required foreign key to Receipts. A product cannot exist without its
                    // receipt.
                    b.Property<string>("ReceiptId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Sku")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("TaxRate")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Indexed so that a receipt's products can be loaded without scanning the
                    // table.
                    b.HasIndex("ReceiptId");

                    b.ToTable("ReceiptProducts", (string)null);
                });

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

                    b.Property<int?>("RestoredFromId")
                        .HasColumnType("INTEGER");

                    // Both snapshot and diff are stored as JSON text. They are not validated by
                    // the database.
                    b.Property<string>("SnapshotJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ChangedAt");

                    b.ToTable("SettingsHistory", (string)null);
                });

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

                    // Booleans are stored as 0/1 INTEGER.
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
                    // Cascade delete: removing a receipt also removes all of its products. The
                    // relationship is required, so ReceiptId must match an existing receipt.
                    b.HasOne("FenteBex.Printers.Models.Receipt", "Receipt")
                        .WithMany("Products")
                        .HasForeignKey("ReceiptId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Receipt");
                });

            modelBuilder.Entity("FenteBex.Printers.Models.Receipt", b =>
                {
                    // Inverse side of the relationship above. Receipt.Products holds the products
                    // whose ReceiptId matches.
                    b.Navigation("Products");
                });
#pragma warning restore 612, 618
        }
    }
}
