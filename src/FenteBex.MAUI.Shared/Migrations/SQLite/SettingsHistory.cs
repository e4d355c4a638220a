using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace FenteBex.MAUI.Shared.Migrations.SQLite
{
    /// <summary>
    /// Historia ustawień oraz kolumny ERPOrderNumberSeparator, ERPSkipWdtAndOssInvoices i PauseAfterDailyReportResumedAt (model BaselinkerEparagonTarget).
    /// </summary>
    public partial class SettingsHistory : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "ERPOrderNumberSeparator",
                table: "FiscalUserSettings",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<bool>(
                name: "ERPSkipWdtAndOssInvoices",
                table: "FiscalUserSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<DateTime>(
                name: "PauseAfterDailyReportResumedAt",
                table: "FiscalUserSettings",
                type: "TEXT",
                nullable: true);

            migrationBuilder.CreateTable(
                name: "SettingsHistory",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ChangeCount = table.Column<int>(type: "INTEGER", nullable: false),
                    ChangedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ChangedBy = table.Column<string>(type: "TEXT", nullable: false),
                    DiffJson = table.Column<string>(type: "TEXT", nullable: false),
                    InstanceName = table.Column<string>(type: "TEXT", nullable: false),
                    MachineName = table.Column<string>(type: "TEXT", nullable: false),
                    Origin = table.Column<int>(type: "INTEGER", nullable: false),
                    RestoredFromChangedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RestoredFromId = table.Column<int>(type: "INTEGER", nullable: true),
                    SnapshotJson = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SettingsHistory", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_SettingsHistory_ChangedAt",
                table: "SettingsHistory",
                column: "ChangedAt");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "SettingsHistory");

            migrationBuilder.DropColumn(
                name: "ERPOrderNumberSeparator",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "ERPSkipWdtAndOssInvoices",
                table: "FiscalUserSettings");

            migrationBuilder.DropColumn(
                name: "PauseAfterDailyReportResumedAt",
                table: "FiscalUserSettings");
        }
    }
}
