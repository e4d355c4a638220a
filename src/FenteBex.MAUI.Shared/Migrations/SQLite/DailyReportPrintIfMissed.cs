/*
 * Adds a non-null boolean DailyReportPrintIfMissed column to the FiscalUserSettings SQLite table
 * and removes it again on rollback, as one step in the ordered migration chain for
 * ApplicationDbContext. Up and Down mirror each other. Up creates the column with a false default
 * so rows already in the table stay valid, and Down drops it, discarding whatever values were
 * stored. BuildTargetModel records the whole model as it stands once Up has run, covering five
 * entity types and the single relationship between receipts and their product lines. Entity types
 * there are named by string, so this record does not depend on the current shape of the classes it
 * describes.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace FenteBex.MAUI.Shared.Migrations.SQLite
{
    /// <inheritdoc />
    [DbContext(typeof(global::FenteBex.MAUI.Shared.Data.ApplicationDbContext))]
    [Migration("20260711164627_DailyReportPrintIfMissed")]
    public class DailyReportPrintIfMissed : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite has no boolean type, so the flag is stored as INTEGER 0 or 1. The default is
            // needed because SQLite refuses to add a NOT NULL column to a table without a non-null
            // default. With it, every settings row that already exists reads back as false until
            // the setting is changed.
            migrationBuilder.AddColumn<bool>(
                name: "DailyReportPrintIfMissed",
                table: "FiscalUserSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up, and the stored flag values are lost. Applying Up again brings every row
            // back to false rather than to the value it held before the rollback.
            migrationBuilder.DropColumn(
                name: "DailyReportPrintIfMissed",
                table: "FiscalUserSettings");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.7");

            // Mirrors the settings table column by column as it stands after Up, including the new
            // flag. Properties marked IsRequired become NOT NULL columns. Value-type properties
            // are non-null by their type.
            modelBuilder.Entity("FenteBex.Printers.FiscalUserSettings", b =>
                {
                    // ValueGeneratedOnAdd on an INTEGER key lets SQLite assign the id on insert,
                    // because the column becomes the rowid alias. A new entity should therefore
                    // keep Id at its default of 0.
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

                    b.Property<string>("CompanyLogoBase64")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // A primitive collection is stored whole, as JSON in a single TEXT column
                    // rather than in a separate table, so the list is read and rewritten as one
                    // value. Every PrimitiveCollection property in this model follows the same
                    // mapping.
                    b.PrimitiveCollection<string>("DailyReportDays")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("DailyReportEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("DailyReportOnlyIfDocumentsFiscalized")
                        .HasColumnType("INTEGER");

                    // The column that Up adds. Recording it here keeps this model in step with the
                    // table once the migration has run.
                    b.Property<bool>("DailyReportPrintIfMissed")
                        .HasColumnType("INTEGER");

                    // SQLite has no time type, so the provider keeps TimeSpan values as TEXT. The
                    // quiet-hours start and end below use the same mapping.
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

                    b.Property<bool>("ERPSkipOmsUploadForInvoices")
                        .HasColumnType("INTEGER");

                    // The only nullable property of this entity. A missing start date is stored as
                    // NULL rather than as a placeholder date.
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

                    // Like every other bool here, this setting maps to a non-null INTEGER holding
                    // 0 or 1.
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

                    // A plain INTEGER column with no range constraint in the model. Any limit on
                    // the number of days has to come from the code that writes it.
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

            // History rows need only PrintedAt and Success. ErrorMessage and PrinterSerialNumber
            // have no IsRequired, so either may be NULL, for example a successful print with no
            // error text.
            modelBuilder.Entity("FenteBex.Printers.Models.DailyReportHistory", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("ErrorMessage")
                        .HasColumnType("TEXT");

                    // SQLite has no date type, so the provider stores DateTime as TEXT. Every date
                    // column in this model is mapped the same way.
                    b.Property<DateTime>("PrintedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("PrinterSerialNumber")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Success")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("DailyReportHistory");
                });

            modelBuilder.Entity("FenteBex.Printers.Models.Receipt", b =>
                {
                    // The receipt key is a TEXT column with no value generation. Each receipt must
                    // be given its ReceiptId before it is saved, and a second insert with the same
                    // id fails on the primary key.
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

                    // Nullable, so a receipt that has no recorded send time stores NULL here.
                    // EmailSentError below is independent and may be set or NULL on its own.
                    b.Property<DateTime?>("EmailSentAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("EmailSentError")
                        .HasColumnType("TEXT");

                    b.Property<string>("FiscalId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("FiscalizationDate")
                        .HasColumnType("TEXT");

                    // Nip is NOT NULL even though a receipt may have no value for it. Such a
                    // receipt has to store a non-null value, such as an empty string, rather than
                    // NULL.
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

                    // The two date indexes let queries filter or sort receipts by DateAdd or
                    // FiscalizationDate without scanning the whole table.
                    b.HasIndex("DateAdd");

                    b.HasIndex("FiscalizationDate");

                    b.ToTable("Receipts");
                });

            modelBuilder.Entity("FenteBex.Printers.Models.ReceiptProduct", b =>
                {
                    // A long key still maps to SQLite INTEGER, which holds 64-bit values, so
                    // product-line ids can grow past the int range that the other tables' keys
                    // use.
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

                    // Decimals are stored as TEXT, which keeps their exact digits instead of
                    // rounding them through floating point. Quantity and TaxRate below are mapped
                    // the same way. SQLite compares TEXT values as strings, so ordering or
                    // comparing these columns in SQL does not follow numeric order.
                    b.Property<decimal>("PriceBrutto")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Quantity")
                        .HasColumnType("TEXT");

                    // NOT NULL foreign key to the owning receipt. The relationship itself is
                    // declared further down, and the index on this column backs lookups of a
                    // receipt's product lines.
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

                    b.ToTable("ReceiptProducts");
                });

            // Both the network fields (IpAddress, IpPort) and the serial fields (SerialPort,
            // SerialPortSpeed) are non-null. A row therefore holds values for both sets whatever
            // its ConnectionType.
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

                    // Required like the other strings here, so a printer row must hold a non-null
                    // value even when eParagonActive is false.
                    b.Property<string>("eParagonServer")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("PrinterConnectionDetails");
                });

            // Relationships are declared in a second pass, after the properties of every entity.
            // Both ends of each link are therefore already defined when it is made.
            modelBuilder.Entity("FenteBex.Printers.Models.ReceiptProduct", b =>
                {
                    // Every product line must belong to a receipt through ReceiptId. Cascade means
                    // that deleting a receipt also deletes the product lines that point at it.
                    b.HasOne("FenteBex.Printers.Models.Receipt", "Receipt")
                        .WithMany("Products")
                        .HasForeignKey("ReceiptId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Receipt");
                });

            // Declares the inverse navigation, Receipt.Products. It is the same one-to-many
            // relationship seen from the receipt side, so loading it yields that receipt's product
            // lines.
            modelBuilder.Entity("FenteBex.Printers.Models.Receipt", b =>
                {
                    b.Navigation("Products");
                });
#pragma warning restore 612, 618
        }
    }
}
