using System;
using FenteBex.MAUI.Shared.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace FenteBex.MAUI.Shared.Migrations.SqlServer
{
    /// <summary>
    /// Pamięć drukarki (dokumenty i kursory) oraz kolumny paragonu i ustawień dodane po PosKasa2.
    /// </summary>
    [DbContext(typeof(SqlServerApplicationDbContext))]
    [Migration("20261213120000_PrinterMemory")]
    public partial class PrinterMemory : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All the Receipts columns added here are nullable, so existing receipts hold null and
            // need no backfill.
            migrationBuilder.AddColumn<DateTime>(
                name: "ApiloErrorStopAt",
                table: "Receipts",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "ApiloFileFirstFailedAt",
                table: "Receipts",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "ApiloFileNextRetryAt",
                table: "Receipts",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "ApiloMarkPendingAt",
                table: "Receipts",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "ElzabJwsSkippedAt",
                table: "Receipts",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ErpOrderKey",
                table: "Receipts",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "OmsMarkDueAt",
                table: "Receipts",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "OmsMarkError",
                table: "Receipts",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "OutcomeUnknownMarkPendingAt",
                table: "Receipts",
                type: "datetime2",
                nullable: true);

            // The non-null settings columns fill existing rows with their given default: 0, false
            // or an empty string.
            migrationBuilder.AddColumn<int>(
                name: "ApiReceiptReservePerMinute",
                table: "FiscalUserSettings",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<bool>(
                name: "ApiloEmailDelivery",
                table: "FiscalUserSettings",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Existing settings rows get an empty string here, not null, so code reading these
            // columns sees "" on old rows.
            migrationBuilder.AddColumn<string>(
                name: "ApiloPaymentMappings",
                table: "FiscalUserSettings",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<int>(
                name: "ApiloReceiptDocumentTypeId",
                table: "FiscalUserSettings",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<DateTime>(
                name: "ApiloStartDate",
                table: "FiscalUserSettings",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "BaselinkerMarkErpReceipts",
                table: "FiscalUserSettings",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "ERPEmailNotesMode",
                table: "FiscalUserSettings",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "ERPEmailNotesPart",
                table: "FiscalUserSettings",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "ERPEmailNotesRegex",
                table: "FiscalUserSettings",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "ERPEmailNotesSeparator",
                table: "FiscalUserSettings",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<bool>(
                name: "PdfClassicEngine",
                table: "FiscalUserSettings",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "PosDefaultPaperReceipt",
                table: "FiscalUserSettings",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Neither new table has a foreign key, so the two can be created or dropped in either
            // order.
            migrationBuilder.CreateTable(
                name: "PrinterMemoryCursors",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    PrinterUniqueNo = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    MemoryLabel = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    Protocol = table.Column<int>(type: "int", nullable: false),
                    HighId = table.Column<long>(type: "bigint", nullable: true),
                    LowId = table.Column<long>(type: "bigint", nullable: true),
                    OldestAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ReachedStart = table.Column<bool>(type: "bit", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PrinterMemoryCursors", x => x.Id);
                });

            // Each document row is keyed by printer, memory label, document id and protocol (see
            // the unique index below). MemoryDocId is bigint, while ReceiptNo is int.
            migrationBuilder.CreateTable(
                name: "PrinterMemoryDocuments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    PrinterUniqueNo = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    MemoryLabel = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    Protocol = table.Column<int>(type: "int", nullable: false),
                    MemoryDocId = table.Column<long>(type: "bigint", nullable: false),
                    DocType = table.Column<int>(type: "int", nullable: false),
                    IsCancelled = table.Column<bool>(type: "bit", nullable: false),
                    PrintoutNo = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: true),
                    ReceiptNo = table.Column<int>(type: "int", nullable: true),
                    DayNo = table.Column<int>(type: "int", nullable: true),
                    NoInDay = table.Column<int>(type: "int", nullable: true),
                    IssuedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IssuedAtIsApproximate = table.Column<bool>(type: "bit", nullable: false),
                    GrossTotal = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    OrderRef = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    OrderRefSource = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    IdzReceiptId = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    Cashier = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    HasElectronicDocument = table.Column<bool>(type: "bit", nullable: false),
                    ElectronicDeliveryState = table.Column<int>(type: "int", nullable: false),
                    MatchedReceiptId = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    MatchState = table.Column<int>(type: "int", nullable: false),
                    ReadAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PrinterMemoryDocuments", x => x.Id);
                });

            // Unlike the documents key, this one leaves out Protocol, so a printer and memory
            // label pair can have only one cursor, whichever protocol wrote it.
            migrationBuilder.CreateIndex(
                name: "IX_PrinterMemoryCursors_PrinterUniqueNo_MemoryLabel",
                table: "PrinterMemoryCursors",
                columns: new[] { "PrinterUniqueNo", "MemoryLabel" },
                unique: true);

            // Protocol is part of this unique key. The same MemoryDocId read through two protocols
            // is therefore stored as two rows, while rereading it through the same protocol fails
            // on insert.
            migrationBuilder.CreateIndex(
                name: "IX_PrinterMemoryDocuments_PrinterUniqueNo_MemoryLabel_MemoryDocId_Protocol",
                table: "PrinterMemoryDocuments",
                columns: new[] { "PrinterUniqueNo", "MemoryLabel", "MemoryDocId", "Protocol" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the tables also removes the unique indexes that Up created on them. Nothing
            // references these tables, so they go first.
            migrationBuilder.DropTable(
                name: "PrinterMemoryCursors");

            migrationBuilder.DropTable(
                name: "PrinterMemoryDocuments");

            // Dropping these columns discards their data. Running Up again restores only the
            // defaults, not the previous values.
            migrationBuilder.DropColumn(
                name: "ApiloErrorStopAt",
                table: "Receipts");

            migrationBuilder.DropColumn(
                name: "ApiloFileFirstFailedAt",
                table: "Receipts");

            migrationBuilder.DropColumn(
                name: "ApiloFileNextRetryAt",
                table: "Receipts");

            migrationBuilder.DropColumn(
                name: "ApiloMarkPendingAt",
                table: "Receipts");

            migrationBuilder.DropColumn(
                name: "ElzabJwsSkippedAt",
                table: "Receipts");

            migrationBuilder.DropColumn(
                name: "ErpOrderKey",
                table: "Receipts");

            migrationBuilder.DropColumn(
                name: "OmsMarkDueAt",
                table: "Receipts");

            migrationBuilder.DropColumn(
                name: "OmsMarkError",
                table: "Receipts");

            migrationBuilder.DropColumn(
                name: "OutcomeUnknownMarkPendingAt",
                table: "Receipts");

            migrationBuilder.DropColumn(
                name: "ApiReceiptReservePerMinute",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "ApiloEmailDelivery",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "ApiloPaymentMappings",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "ApiloReceiptDocumentTypeId",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "ApiloStartDate",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "BaselinkerMarkErpReceipts",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "ERPEmailNotesMode",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "ERPEmailNotesPart",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "ERPEmailNotesRegex",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "ERPEmailNotesSeparator",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "PdfClassicEngine",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "PosDefaultPaperReceipt",
                table: "FiscalUserSettings");
        }
    }
}
