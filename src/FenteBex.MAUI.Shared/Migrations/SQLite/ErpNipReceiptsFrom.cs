/*
 * Adds a nullable date column to FiscalUserSettings and fills it for rows whose
 * ERPSkipInvoicesWithNip flag is 1; Down removes it.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace FenteBex.MAUI.Shared.Migrations.SQLite
{
    /// <inheritdoc />
    public partial class ErpNipReceiptsFrom : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no default; they stay null unless the update below
            // fills them.
            migrationBuilder.AddColumn<DateTime>(
                name: "ERPNipReceiptsFrom",
                table: "FiscalUserSettings",
                type: "TEXT",
                nullable: true);

            // Must run after AddColumn, which creates the column it writes; sets local midnight
            // today, as SQLite datetime text.
            migrationBuilder.Sql(
                "UPDATE \"FiscalUserSettings\" SET \"ERPNipReceiptsFrom\" = datetime('now', 'localtime', 'start of day') WHERE \"ERPSkipInvoicesWithNip\" = 1;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Seeded dates are lost; reapplying Up reseeds them with that day's date.
            migrationBuilder.DropColumn(
                name: "ERPNipReceiptsFrom",
                table: "FiscalUserSettings");
        }
    }
}
