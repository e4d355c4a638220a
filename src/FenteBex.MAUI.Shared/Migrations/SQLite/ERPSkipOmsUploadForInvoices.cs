/*
 * Adds a non-nullable boolean column, ERPSkipOmsUploadForInvoices, to the SQLite table
 * FiscalUserSettings and removes it again on rollback. EF Core runs Up when the database is
 * migrated past this migration and Down when it is reverted below it. The two methods must stay
 * exact mirrors so that a rollback leaves the schema as it was. BuildTargetModel describes the
 * whole model as it stands once Up has run: five entity types mapped to five tables, plus the
 * one-to-many link from receipts to their products. Booleans, integers and longs map to INTEGER
 * columns, while strings, dates, time spans and decimals map to TEXT, following SQLite's type
 * affinities.
 */
using System;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace FenteBex.MAUI.Shared.Migrations.SQLite
{
    [DbContext(typeof(Data.ApplicationDbContext))]
    [Migration("20260629181414_ERPSkipOmsUploadForInvoices")]
    /// <inheritdoc />
    public partial class ERPSkipOmsUploadForInvoices : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is NOT NULL, so SQLite requires a non-null default when adding it to a
            // table that may already hold rows. Every existing settings row therefore reads false
            // (stored as 0) after the upgrade. Without defaultValue, the ALTER TABLE would fail on
            // SQLite.
            migrationBuilder.AddColumn<bool>(
                name: "ERPSkipOmsUploadForInvoices",
                table: "FiscalUserSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards whatever values were stored in this column. Running Up again
            // later brings the column back as false for every row, not with the earlier values.
            migrationBuilder.DropColumn(
                name: "ERPSkipOmsUploadForInvoices",
                table: "FiscalUserSettings");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.7");

            // Entities and properties are named by strings rather than by CLR members. That keeps
            // this snapshot fixed even if the classes are renamed or edited later.
            modelBuilder.Entity("FenteBex.Printers.FiscalUserSettings", b =>
                {
                    // The integer primary key is generated by the database on insert. A new
                    // settings row can therefore be saved with Id left at 0.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");
                    b.Property<bool>("AddPtuLetter")
                        .HasColumnType("INTEGER");
                    b.Property<bool>("AddSkuToName")
                        .HasColumnType("INTEGER");
                    b.Property<bool>("Always23Vat")
                        .HasColumnType("INTEGER");
                    // IsRequired makes the TEXT column NOT NULL. String properties without it,
                    // such as ErrorMessage further down, accept NULL.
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
                    // A primitive collection is kept in a single TEXT column as a JSON array
                    // rather than in a child table. IsRequired forbids NULL, so an empty
                    // collection is still stored as an empty array.
                    b.PrimitiveCollection<string>("DailyReportDays")
                        .IsRequired()
                        .HasColumnType("TEXT");
                    b.Property<bool>("DailyReportEnabled")
                        .HasColumnType("INTEGER");
                    b.Property<bool>("DailyReportOnlyIfDocumentsFiscalized")
                        .HasColumnType("INTEGER");
                    // The SQLite provider stores TimeSpan values as text. Comparing them inside
                    // SQL therefore works on strings, not on durations.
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
                    // Mirrors the column created in Up. It must stay INTEGER and non-nullable, or
                    // the model would no longer match the schema that Up builds.
                    b.Property<bool>("ERPSkipOmsUploadForInvoices")
                        .HasColumnType("INTEGER");
                    // Being a nullable DateTime, this column has no IsRequired and accepts NULL
                    // when no date is set.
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
                    // The property name is used exactly as written. Changing its spelling here
                    // would make the model disagree with the existing column name.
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
                    // Id is the only key column, so each settings row is told apart by that number
                    // alone.
                    b.HasKey("Id");
                    // The schema argument is null because SQLite has no schemas. The entity maps
                    // straight to the named table.
                    b.ToTable("FiscalUserSettings", (string)null);
                });

            // Each history row keeps the outcome of one report attempt. ErrorMessage and
            // PrinterSerialNumber are nullable, so a row can be saved without them.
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
                    // The receipt key is a string with no value generation. The caller must set
                    // ReceiptId before inserting, and saving a second receipt with the same
                    // ReceiptId breaks the primary key.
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
                    // Nip, OrderNumber, PaymentMethod, ReceiptFullNr, SeriesId and Source are all
                    // NOT NULL. An unknown value has to be stored as some string, for example an
                    // empty one, rather than left null.
                    b.Property<string>("Nip")
                        .IsRequired()
                        .HasColumnType("TEXT");
                    b.Property<string>("OrderNumber")
                        .IsRequired()
                        .HasColumnType("TEXT");
                    b.Property<string>("PaymentMethod")
                        .IsRequired()
                        .HasColumnType("TEXT");
                    // The printer response text is optional. It stays NULL until a response is
                    // stored.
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
                    // The indexes on DateAdd and FiscalizationDate back lookups, range filters and
                    // ordering by either date, without a scan of the whole Receipts table.
                    b.HasIndex("DateAdd");
                    b.HasIndex("FiscalizationDate");
                    b.ToTable("Receipts", (string)null);
                });

            modelBuilder.Entity("FenteBex.Printers.Models.ReceiptProduct", b =>
                {
                    // The key is a long, which SQLite's INTEGER holds in full because that storage
                    // class is 64-bit.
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
                    // SQLite has no decimal type, so prices, quantities and tax rates are kept as
                    // TEXT. Any SQL ordering or arithmetic on these columns works on strings. For
                    // example, "10.5" sorts before "9", so such work is left to .NET after
                    // loading.
                    b.Property<decimal>("PriceBrutto")
                        .HasColumnType("TEXT");
                    b.Property<decimal>("Quantity")
                        .HasColumnType("TEXT");
                    // ReceiptId is the foreign key to Receipts and is NOT NULL, so no product row
                    // can exist without a receipt.
                    b.Property<string>("ReceiptId")
                        .IsRequired()
                        .HasColumnType("TEXT");
                    b.Property<string>("Sku")
                        .IsRequired()
                        .HasColumnType("TEXT");
                    b.Property<decimal>("TaxRate")
                        .HasColumnType("TEXT");
                    b.HasKey("Id");
                    // The index on the foreign key speeds up loading all products of one receipt
                    // and the cascade delete of those products.
                    b.HasIndex("ReceiptId");
                    b.ToTable("ReceiptProducts", (string)null);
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
                    b.Property<int>("Handshake")
                        .HasColumnType("INTEGER");
                    b.Property<string>("IpAddress")
                        .IsRequired()
                        .HasColumnType("TEXT");
                    // The IP port and the serial port speed are separate integer columns, next to
                    // the text fields IpAddress and SerialPort. One row can therefore hold
                    // settings for either connection type.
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
                    // The lowercase property names are kept as written, since the column names
                    // come from them.
                    b.Property<bool>("eParagonActive")
                        .HasColumnType("INTEGER");
                    b.Property<string>("eParagonServer")
                        .IsRequired()
                        .HasColumnType("TEXT");
                    b.HasKey("Id");
                    b.ToTable("PrinterConnectionDetails", (string)null);
                });

            // Relationships are set up in a second pass for each entity, after every entity type
            // has been declared. That way both ends of the link already exist when it is
            // configured.
            modelBuilder.Entity("FenteBex.Printers.Models.ReceiptProduct", b =>
                {
                    // The cascade rule means that deleting a Receipt also deletes each
                    // ReceiptProduct that points to it. IsRequired makes the link mandatory, so
                    // removing a product from a receipt's collection cannot leave an orphan with a
                    // null key.
                    b.HasOne("FenteBex.Printers.Models.Receipt", "Receipt")
                        .WithMany("Products")
                        .HasForeignKey("ReceiptId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Names the reference property on ReceiptProduct that holds its owning
                    // Receipt. It must match the name used in HasOne above.
                    b.Navigation("Receipt");
                });

            modelBuilder.Entity("FenteBex.Printers.Models.Receipt", b =>
                {
                    // Names the collection on Receipt that lists its products. It must match the
                    // WithMany name above, or EF Core would treat the two ends as separate
                    // relationships.
                    b.Navigation("Products");
                });
#pragma warning restore 612, 618
        }
    }
}
