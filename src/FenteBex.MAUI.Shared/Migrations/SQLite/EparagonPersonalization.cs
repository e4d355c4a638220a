/*
 * Adds three non-nullable settings columns to the FiscalUserSettings table in SQLite, and removes
 * them again when the migration is rolled back.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace FenteBex.MAUI.Shared.Migrations.SQLite
{
    /// <inheritdoc />
    public partial class EparagonPersonalization : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, rows already in the table receive the default,
            // so existing settings load without nulls.
            migrationBuilder.AddColumn<string>(
                name: "CompanyLogoBase64",
                table: "FiscalUserSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "PersonalizationLicenseKey",
                table: "FiscalUserSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // SQLite has no boolean type, so the flag is stored as INTEGER, and existing rows
            // start with the default false, stored as 0.
            migrationBuilder.AddColumn<bool>(
                name: "StopFiscalizationOnPersonalizationExpiry",
                table: "FiscalUserSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops exactly the three columns that Up added, which returns the table to its
            // earlier shape.
            migrationBuilder.DropColumn(
                name: "CompanyLogoBase64",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "PersonalizationLicenseKey",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "StopFiscalizationOnPersonalizationExpiry",
                table: "FiscalUserSettings");
        }
    }
}
