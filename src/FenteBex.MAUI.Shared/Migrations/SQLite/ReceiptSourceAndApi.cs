using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace FenteBex.MAUI.Shared.Migrations.SQLite
{
    /// <summary>
    /// Kolumny Receipts.Source, ApiEnabled i ERPSkipInvoicesWithNip — obecne w modelu od SubiektMarkInvoicesAsFP; czytają je SQL-e migracji ApiKeys i ErpNipReceiptsFrom.
    /// </summary>
    public partial class ReceiptSourceAndApi : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "Source",
                table: "Receipts",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<bool>(
                name: "ApiEnabled",
                table: "FiscalUserSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "ERPSkipInvoicesWithNip",
                table: "FiscalUserSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "Source",
                table: "Receipts");

            migrationBuilder.DropColumn(
                name: "ApiEnabled",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "ERPSkipInvoicesWithNip",
                table: "FiscalUserSettings");
        }
    }
}
