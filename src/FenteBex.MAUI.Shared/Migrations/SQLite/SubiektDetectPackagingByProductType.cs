/*
 * Adds a non-nullable boolean column, SubiektDetectPackagingByProductType, to the
 * FiscalUserSettings table of the SQLite database, and removes it again on rollback. EF Core runs
 * Up when the migration is applied and Down when it is reverted. The two are exact opposites, so
 * reverting leaves the table as it was before. BuildTargetModel does not touch the database. It
 * records the whole model as it stands once this migration is applied: user settings, daily report
 * history, receipts with their products, and printer connection details.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using FenteBex.Printers;
using FenteBex.Printers.Models;

#nullable disable

namespace FenteBex.MAUI.Shared.Migrations.SQLite
{
    /// <summary>
    /// The DbContext attribute ties this migration to ApplicationDbContext, so only that context's
    /// migrator applies it. The Migration attribute gives the identifier that EF Core sorts
    /// migrations by and writes into its history table once the migration has run.
    /// </summary>
    [DbContext(typeof(FenteBex.MAUI.Shared.Data.ApplicationDbContext))]
    [Migration("20260523105443_SubiektDetectPackagingByProductType")]
    public class SubiektDetectPackagingByProductType : Migration
    {
        /// <summary>
        /// Existing settings rows receive the default of false. The default is needed because the
        /// column is NOT NULL, and SQLite refuses to add a NOT NULL column without a default value.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite has no boolean type, so the flag is an INTEGER holding 0 or 1. Existing rows
            // therefore hold 0 after the upgrade.
            migrationBuilder.AddColumn<bool>(
                name: "SubiektDetectPackagingByProductType",
                table: "FiscalUserSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <summary>
        /// Dropping the column discards any value users had set. If Up is applied again later,
        /// every row starts over at false.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "SubiektDetectPackagingByProductType",
                table: "FiscalUserSettings");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // This annotation records which EF Core version the model description was built with.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.7");

            // Entities are named by string rather than by CLR type. This keeps the model
            // description fixed even if the class changes later.
            modelBuilder.Entity("FenteBex.Printers.FiscalUserSettings", b =>
                {
                    // On SQLite, an INTEGER primary key with ValueGeneratedOnAdd is assigned by
                    // the database on insert. Inserted rows can leave Id at zero and read the new
                    // value back after saving.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Every bool property in this model is stored as INTEGER 0 or 1, in the same
                    // way as the new column.
                    b.Property<bool>("AddPtuLetter")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("AddSkuToName")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Always23Vat")
                        .HasColumnType("INTEGER");

                    // Strings marked IsRequired map to NOT NULL TEXT columns. Inserting a row with
                    // a null value in one of these fails at the database.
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

                    // A primitive collection is stored as a JSON array in a single TEXT column,
                    // not in a separate table. Because it is required, an empty collection is
                    // written as an empty array rather than NULL.
                    b.PrimitiveCollection<string>("DailyReportDays")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("DailyReportEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("DailyReportOnlyIfDocumentsFiscalized")
                        .HasColumnType("INTEGER");

                    // TimeSpan is stored as TEXT in a time-of-day form. For example, a report time
                    // of fourteen thirty is kept as "14:30:00".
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

                    // This is the only nullable DateTime in the settings entity. A missing value
                    // is stored as NULL rather than as a default date.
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

                    // The prefix lists are stored as JSON text in the same way as the other
                    // primitive collections above.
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

                    // This entry matches the column that Up adds, so the recorded model and the
                    // database schema agree once the migration has run.
                    b.Property<bool>("SubiektDetectPackagingByProductType")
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

            // ErrorMessage and PrinterSerialNumber below lack IsRequired, so history rows may
            // leave either one NULL.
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

            // Receipts are keyed by a string ReceiptId with no value generation. The caller must
            // supply a unique id before inserting, or the insert fails on the primary key.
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

                    b.HasKey("ReceiptId");

                    // The indexes on the two timestamp columns let filters and orderings on
                    // DateAdd and FiscalizationDate use an index instead of scanning the whole
                    // table.
                    b.HasIndex("DateAdd");

                    b.HasIndex("FiscalizationDate");

                    b.ToTable("Receipts");
                });

            modelBuilder.Entity("FenteBex.Printers.Models.ReceiptProduct", b =>
                {
                    // SQLite's INTEGER type is 64-bit, so a long key fits it without loss.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Ean")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // IsPackaging is kept per product line, so each stored line carries its own
                    // packaging marker.
                    b.Property<bool>("IsPackaging")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // The SQLite provider stores decimal values as TEXT to keep them exact. For
                    // example, a price of 12.50 is kept as written rather than as a binary
                    // floating-point value.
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

                    // Indexing the foreign key speeds up loading all products of one receipt, and
                    // it speeds up the cascade delete declared below.
                    b.HasIndex("ReceiptId");

                    b.ToTable("ReceiptProducts");
                });

            // Printer connection settings are stored as a separate table with their own key, and
            // no relationship to the other entities is declared.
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

                    // The eParagonActive flag and the eParagonServer text below are stored like
                    // the other settings: INTEGER for the flag and NOT NULL TEXT for the string.
                    b.Property<bool>("eParagonActive")
                        .HasColumnType("INTEGER");

                    b.Property<string>("eParagonServer")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("PrinterConnectionDetails");
                });

            // Relationships are declared in a second pass after all entities and their properties
            // exist. This is why ReceiptProduct and Receipt appear here a second time.
            modelBuilder.Entity("FenteBex.Printers.Models.ReceiptProduct", b =>
                {
                    // Each product must belong to one receipt through ReceiptId, which matches
                    // that column being NOT NULL. Deleting a Receipt also deletes all of its
                    // ReceiptProduct rows.
                    b.HasOne("FenteBex.Printers.Models.Receipt", "Receipt")
                        .WithMany("Products")
                        .HasForeignKey("ReceiptId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Receipt on the product and Products on the receipt are the two ends of the
                    // same relationship.
                    b.Navigation("Receipt");
                });

            modelBuilder.Entity("FenteBex.Printers.Models.Receipt", b =>
                {
                    // Products is the collection end of the relationship declared above. Loading a
                    // receipt with its products uses the ReceiptId index on ReceiptProducts.
                    b.Navigation("Products");
                });
#pragma warning restore 612, 618
        }
    }
}
