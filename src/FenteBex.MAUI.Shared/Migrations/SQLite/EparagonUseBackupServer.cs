/*
 * Adds a non-null boolean EparagonUseBackupServer column to the FiscalUserSettings table of the
 * SQLite store and removes it again on rollback. Up and Down are exact inverses: Up creates the
 * column and fills it with false for every existing row, and Down drops it. BuildTargetModel does
 * not touch the database. It describes the entity model as it stands once Up has run, covering the
 * settings, daily report history, receipt, receipt product, settings history and printer
 * connection tables. EF Core reads the two attributes to bind the migration to
 * ApplicationDbContext and to place it in the migration sequence by its identifier.
 */
using System;
using FenteBex.MAUI.Shared.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace FenteBex.MAUI.Shared.Migrations.SQLite
{
    /// <summary>
    /// The DbContext attribute ties this migration to ApplicationDbContext. The Migration attribute
    /// gives the identifier that EF Core records in its history table once Up succeeds, and that
    /// identifier sorts it among the other migrations. Changing the identifier would make an
    /// already migrated database try to add the column a second time.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261026150521_EparagonUseBackupServer")]
    public class EparagonUseBackupServer : Migration
    {
        /// <summary>
        /// Runs when the database is moved forward past this migration. SQLite has no boolean type,
        /// so the column is declared INTEGER and a flag is held as 1 or 0.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is NOT NULL, so rows already in FiscalUserSettings need a value the
            // moment it is added. The false default fills each of them with 0, and every existing
            // settings row reads as false until it is changed. SQLite appends the new column at
            // the end of the table.
            migrationBuilder.AddColumn<bool>(
                name: "EparagonUseBackupServer",
                table: "FiscalUserSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <summary>
        /// Runs when rolling the database back to the preceding migration, and it must undo exactly
        /// what Up added.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards whatever was stored in it. A rollback followed by Up
            // again leaves every row at false, regardless of the value saved before.
            migrationBuilder.DropColumn(
                name: "EparagonUseBackupServer",
                table: "FiscalUserSettings");
        }

        /// <summary>
        /// Builds the description of the model that this migration leads to. It has to agree with
        /// Up, which is why EparagonUseBackupServer appears among the settings properties below.
        /// Editing this method changes nothing in the database by itself.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // The annotation records the EF Core version this model description belongs to and
            // carries no schema.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.10");

            // Entities are named by string rather than by CLR type, so this description does not
            // depend on the classes as they are currently written. Strings marked IsRequired map
            // to NOT NULL TEXT columns, and non-nullable value types such as bool and int are NOT
            // NULL as well.
            modelBuilder.Entity("FenteBex.Printers.FiscalUserSettings", b =>
                {
                    // The integer key is generated by the database on insert, so new settings rows
                    // must not set Id themselves.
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

                    b.Property<int>("BaselinkerEparagonTarget")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CompanyLogoBase64")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // A primitive collection is kept in a single TEXT column that EF Core
                    // serializes as JSON. Its items cannot be indexed or joined as separate rows,
                    // and IsRequired means an empty list is stored as an empty collection rather
                    // than NULL.
                    b.PrimitiveCollection<string>("DailyReportDays")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("DailyReportEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("DailyReportOnlyIfDocumentsFiscalized")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("DailyReportPrintIfMissed")
                        .HasColumnType("INTEGER");

                    // SQLite has no time type, so TimeSpan values are stored as TEXT by the
                    // provider. The DateTime columns below are stored the same way.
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

                    // A nullable DateTime maps to a TEXT column that accepts NULL, so an unset
                    // start date is stored as NULL rather than as some placeholder date.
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

                    // The property added by Up, declared with the same name and INTEGER type so
                    // that this description and the real schema agree.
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

                    b.ToTable("FiscalUserSettings");
                });

            // ErrorMessage and PrinterSerialNumber are not marked IsRequired, so these history
            // columns accept NULL, for example when a report succeeds with no error text.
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

            // Receipt is keyed by its string ReceiptId with no value generation. The caller must
            // supply a unique id before inserting, and a duplicate id makes the insert fail.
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

                    // The DateAdd and FiscalizationDate indexes let queries filter or sort
                    // receipts by those dates without scanning the whole table.
                    b.HasIndex("DateAdd");

                    b.HasIndex("FiscalizationDate");

                    b.ToTable("Receipts");
                });

            modelBuilder.Entity("FenteBex.Printers.Models.ReceiptProduct", b =>
                {
                    // Product rows have their own long key generated on insert, separate from the
                    // receipt id they point to.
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

                    // Decimal prices, quantities and tax rates are stored as TEXT, which keeps
                    // their exact decimal digits instead of converting them to floating point.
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

                    // The ReceiptId index backs the foreign key set up further down, so loading
                    // the products of one receipt is an index lookup.
                    b.HasIndex("ReceiptId");

                    b.ToTable("ReceiptProducts");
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

                    // RestoredFromId and RestoredFromChangedAt are both nullable, so a history row
                    // that was not restored from another one can leave them NULL.
                    b.Property<int?>("RestoredFromId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SnapshotJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Indexing ChangedAt lets settings history be listed or filtered by time
                    // without a full scan.
                    b.HasIndex("ChangedAt");

                    b.ToTable("SettingsHistory");
                });

            // Every column of this entity is NOT NULL. A row must carry values for the IP fields
            // and the serial port fields alike, for example an empty string where a field is not
            // used.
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

                    b.ToTable("PrinterConnectionDetails");
                });

            // Relationships are declared in a second pass, after every entity above has been
            // described, so both ends exist when the foreign key is configured.
            modelBuilder.Entity("FenteBex.Printers.Models.ReceiptProduct", b =>
                {
                    // Each product belongs to exactly one receipt through ReceiptId, and
                    // IsRequired makes that foreign key NOT NULL. With Cascade, deleting a receipt
                    // also deletes its products, so removing a receipt with three products removes
                    // four rows in all.
                    b.HasOne("FenteBex.Printers.Models.Receipt", "Receipt")
                        .WithMany("Products")
                        .HasForeignKey("ReceiptId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Exposes the Receipt navigation on ReceiptProduct as the single-receipt side
                    // of this relationship.
                    b.Navigation("Receipt");
                });

            // Products is the collection side of the same relationship, matching the WithMany call
            // above, so a loaded receipt can reach all of its product rows.
            modelBuilder.Entity("FenteBex.Printers.Models.Receipt", b =>
                {
                    b.Navigation("Products");
                });
        }
    }
}
