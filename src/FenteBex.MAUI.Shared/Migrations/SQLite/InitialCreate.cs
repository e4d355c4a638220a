using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace FenteBex.MAUI.Shared.Migrations.SQLite
{
    /// <summary>
    /// Baza wyjściowa: tabele sprzed AddEmailDelivery (pierwsza zachowana migracja tylko je zmienia).
    /// </summary>
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Sqlite:Autoincrement adds AUTOINCREMENT, so ids of deleted rows are never handed out
            // again. ErrorMessage and PrinterSerialNumber are nullable, matching the model.
            migrationBuilder.CreateTable(
                name: "DailyReportHistory",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                    PrintedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PrinterSerialNumber = table.Column<string>(type: "TEXT", nullable: true),
                    Success = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DailyReportHistory", x => x.Id);
                });

            // List settings such as SelectedDocumentCreators occupy a single TEXT column each, and
            // TimeSpan values are stored as TEXT too. ERPStartDate is the only nullable column
            // here; null turns off the start-date filter in the Subiekt GT query.
            migrationBuilder.CreateTable(
                name: "FiscalUserSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AddPtuLetter = table.Column<bool>(type: "INTEGER", nullable: false),
                    AddSkuToName = table.Column<bool>(type: "INTEGER", nullable: false),
                    Always23Vat = table.Column<bool>(type: "INTEGER", nullable: false),
                    ApiBaseUrl = table.Column<string>(type: "TEXT", nullable: false),
                    ApiLimitPerMinute = table.Column<int>(type: "INTEGER", nullable: false),
                    ApplicationType = table.Column<int>(type: "INTEGER", nullable: false),
                    BDO = table.Column<string>(type: "TEXT", nullable: false),
                    DailyReportDays = table.Column<string>(type: "TEXT", nullable: false),
                    DailyReportEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    DailyReportOnlyIfDocumentsFiscalized = table.Column<bool>(type: "INTEGER", nullable: false),
                    DailyReportTime = table.Column<TimeSpan>(type: "TEXT", nullable: false),
                    DbName = table.Column<string>(type: "TEXT", nullable: false),
                    DbPassword = table.Column<string>(type: "TEXT", nullable: false),
                    DbServer = table.Column<string>(type: "TEXT", nullable: false),
                    DbUser = table.Column<string>(type: "TEXT", nullable: false),
                    DontUpdateNumberInOms = table.Column<bool>(type: "INTEGER", nullable: false),
                    ERPGetOrderNumberFromNotes = table.Column<bool>(type: "INTEGER", nullable: false),
                    ERPPrintOnlyDocumentCreators = table.Column<string>(type: "TEXT", nullable: false),
                    ERPStartDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ERPStripNonNumericFromOrderNumber = table.Column<bool>(type: "INTEGER", nullable: false),
                    ErpProvider = table.Column<int>(type: "INTEGER", nullable: false),
                    ErpReceiptDelay = table.Column<int>(type: "INTEGER", nullable: false),
                    ErrorStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    ErrorTextFieldId = table.Column<int>(type: "INTEGER", nullable: false),
                    FileExtraFieldIdForJSON = table.Column<int>(type: "INTEGER", nullable: false),
                    FileExtraFieldIdForVisualisation = table.Column<int>(type: "INTEGER", nullable: false),
                    FooterType = table.Column<int>(type: "INTEGER", nullable: false),
                    GetReceiptsIntervalInSecconds = table.Column<int>(type: "INTEGER", nullable: false),
                    LicenseKey = table.Column<string>(type: "TEXT", nullable: false),
                    OMSPrintOnlySeriesIds = table.Column<string>(type: "TEXT", nullable: false),
                    PauseFiscalizationAfterDailyReport = table.Column<bool>(type: "INTEGER", nullable: false),
                    PrintOnlyOneReceipt = table.Column<bool>(type: "INTEGER", nullable: false),
                    SelectedDocumentCreators = table.Column<string>(type: "TEXT", nullable: false),
                    SelectedDocumentTypes = table.Column<string>(type: "TEXT", nullable: false),
                    SelectedWarehouseIds = table.Column<string>(type: "TEXT", nullable: false),
                    SeriesId = table.Column<int>(type: "INTEGER", nullable: false),
                    StartFiscalization = table.Column<bool>(type: "INTEGER", nullable: false),
                    StoreImagesInDatabase = table.Column<bool>(type: "INTEGER", nullable: false),
                    StoreInDatabase = table.Column<bool>(type: "INTEGER", nullable: false),
                    StoreInDatabaseForDays = table.Column<int>(type: "INTEGER", nullable: false),
                    SuccessStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    TokenAPI = table.Column<string>(type: "TEXT", nullable: false),
                    VatExempt = table.Column<bool>(type: "INTEGER", nullable: false),
                    WindowsAuth = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FiscalUserSettings", x => x.Id);
                });

            // The DailyReports migration later adds DailyReportPaperless to this table.
            migrationBuilder.CreateTable(
                name: "PrinterConnectionDetails",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CashierName = table.Column<string>(type: "TEXT", nullable: false),
                    ConnectionType = table.Column<int>(type: "INTEGER", nullable: false),
                    Handshake = table.Column<int>(type: "INTEGER", nullable: false),
                    IpAddress = table.Column<string>(type: "TEXT", nullable: false),
                    IpPort = table.Column<int>(type: "INTEGER", nullable: false),
                    MachineNumber = table.Column<string>(type: "TEXT", nullable: false),
                    MaxLineLength = table.Column<int>(type: "INTEGER", nullable: false),
                    PrinterProtocol = table.Column<int>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", nullable: false),
                    SerialPort = table.Column<string>(type: "TEXT", nullable: false),
                    SerialPortSpeed = table.Column<int>(type: "INTEGER", nullable: false),
                    eParagonActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    eParagonServer = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PrinterConnectionDetails", x => x.Id);
                });

            // The key is the source document id as text and is not generated, so inserting the
            // same id twice fails. FiscalizationDate is not nullable, so a receipt not yet
            // fiscalized still stores some date.
            migrationBuilder.CreateTable(
                name: "Receipts",
                columns: table => new
                {
                    ReceiptId = table.Column<string>(type: "TEXT", nullable: false),
                    BypassEParagon = table.Column<bool>(type: "INTEGER", nullable: false),
                    DateAdd = table.Column<DateTime>(type: "TEXT", nullable: false),
                    FiscalId = table.Column<string>(type: "TEXT", nullable: true),
                    FiscalizationDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Nip = table.Column<string>(type: "TEXT", nullable: false),
                    OrderNumber = table.Column<string>(type: "TEXT", nullable: false),
                    PaymentMethod = table.Column<string>(type: "TEXT", nullable: false),
                    PrinterEreceiptResponse = table.Column<string>(type: "TEXT", nullable: true),
                    ReceiptFullNr = table.Column<string>(type: "TEXT", nullable: false),
                    SeriesId = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Receipts", x => x.ReceiptId);
                });

            // The decimal columns here carry no precision, unlike DailyReports, and their values
            // are stored as TEXT.
            migrationBuilder.CreateTable(
                name: "ReceiptProducts",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ReceiptId = table.Column<string>(type: "TEXT", nullable: false),
                    Ean = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    PriceBrutto = table.Column<decimal>(type: "TEXT", nullable: false),
                    Quantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    Sku = table.Column<string>(type: "TEXT", nullable: false),
                    TaxRate = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ReceiptProducts", x => x.Id);
                    // The cascade matches the model, so deleting a receipt deletes its products.
                    table.ForeignKey(
                        name: "FK_ReceiptProducts_Receipts_ReceiptId",
                        column: x => x.ReceiptId,
                        principalTable: "Receipts",
                        principalColumn: "ReceiptId",
                        onDelete: ReferentialAction.Cascade);
                });

            // This index on the foreign key supports loading a receipt's products and deleting
            // them in cascade.
            migrationBuilder.CreateIndex(
                name: "IX_ReceiptProducts_ReceiptId",
                table: "ReceiptProducts",
                column: "ReceiptId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables without foreign keys can be dropped in any order.
            migrationBuilder.DropTable(
                name: "DailyReportHistory");

            migrationBuilder.DropTable(
                name: "FiscalUserSettings");

            migrationBuilder.DropTable(
                name: "PrinterConnectionDetails");

            // ReceiptProducts is dropped before Receipts, which its foreign key references.
            migrationBuilder.DropTable(
                name: "ReceiptProducts");

            migrationBuilder.DropTable(
                name: "Receipts");
        }
    }
}
