using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace FenteBex.MAUI.Shared.Migrations.SQLite
{
    /// <summary>
    /// Raporty dobowe odczytane z drukarki i PrinterConnectionDetails.DailyReportPaperless (model ElzabJwsPending).
    /// </summary>
    public partial class DailyReports : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing PrinterConnectionDetails rows get false, so paperless daily reports stay
            // off until they are set.
            migrationBuilder.AddColumn<bool>(
                name: "DailyReportPaperless",
                table: "PrinterConnectionDetails",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Decimals are TEXT, as the SQLite provider stores them. Precision and maxLength are
            // model metadata that SQLite does not enforce. PaperPrinted, SalesFrom, SalesTo and
            // Signature may be null.
            migrationBuilder.CreateTable(
                name: "DailyReports",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CancelledAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    CancelledCount = table.Column<int>(type: "INTEGER", nullable: false),
                    Currency = table.Column<string>(type: "TEXT", maxLength: 3, nullable: false),
                    GrossTotal = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    InvoiceCount = table.Column<int>(type: "INTEGER", nullable: false),
                    InvoiceGross = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    InvoiceRatesJson = table.Column<string>(type: "TEXT", nullable: false),
                    NonFiscalCount = table.Column<int>(type: "INTEGER", nullable: false),
                    OriginalDocument = table.Column<string>(type: "TEXT", nullable: true),
                    PaperPrinted = table.Column<bool>(type: "INTEGER", nullable: true),
                    PrinterUniqueNumber = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Protocol = table.Column<int>(type: "INTEGER", nullable: false),
                    RatesJson = table.Column<string>(type: "TEXT", nullable: false),
                    RawResponse = table.Column<string>(type: "TEXT", nullable: false),
                    ReadAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ReceiptCount = table.Column<int>(type: "INTEGER", nullable: false),
                    ReportAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ReportNumber = table.Column<int>(type: "INTEGER", nullable: false),
                    SalesFrom = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SalesTo = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Signature = table.Column<string>(type: "TEXT", nullable: true),
                    Source = table.Column<int>(type: "INTEGER", nullable: false),
                    TaxComputed = table.Column<bool>(type: "INTEGER", nullable: false),
                    TaxTotal = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DailyReports", x => x.Id);
                });

            // This matches the model's unique index, so a second row with the same printer and
            // report number fails on insert.
            migrationBuilder.CreateIndex(
                name: "IX_DailyReports_PrinterUniqueNumber_ReportNumber",
                table: "DailyReports",
                columns: new[] { "PrinterUniqueNumber", "ReportNumber" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_DailyReports_ReportAt",
                table: "DailyReports",
                column: "ReportAt");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This reverses the order of Up, and all stored daily reports are lost.
            migrationBuilder.DropTable(
                name: "DailyReports");

            migrationBuilder.DropColumn(
                name: "DailyReportPaperless",
                table: "PrinterConnectionDetails");
        }
    }
}
