/*
 * Adds a non-nullable boolean SubiektMarkInvoicesAsFP column to the FiscalUserSettings table on
 * upgrade and removes it again on downgrade.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace FenteBex.MAUI.Shared.Migrations.SQLite
{
    /// <inheritdoc />
    public partial class SubiektMarkInvoicesAsFP : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default gives existing settings rows a value, since a non-nullable column
            // cannot be added to a populated table without one.
            migrationBuilder.AddColumn<bool>(
                name: "SubiektMarkInvoicesAsFP",
                table: "FiscalUserSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards whatever values were stored in it.
            migrationBuilder.DropColumn(
                name: "SubiektMarkInvoicesAsFP",
                table: "FiscalUserSettings");
        }
    }
}
