/*
 * An Entity Framework Core migration for SQLite that adds a per-user ApiRequireKey flag to
 * FiscalUserSettings and creates an ApiKeys table indexed by key hash. Up adds and fills the flag,
 * then builds the table and its index; Down removes them in reverse order.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace FenteBex.MAUI.Shared.Migrations.SQLite
{
    /// <inheritdoc />
    public partial class ApiKeys : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-null, so the default of true gives every existing row a value
            // before the update below rewrites it.
            migrationBuilder.AddColumn<bool>(
                name: "ApiRequireKey",
                table: "FiscalUserSettings",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);

            // This must run after AddColumn, since it writes the new column. It reads ApiEnabled:
            // a row with ApiEnabled = 1 gets 0, and any other value, including NULL, gets 1.
            migrationBuilder.Sql(
                "UPDATE FiscalUserSettings SET ApiRequireKey = CASE WHEN ApiEnabled = 1 THEN 0 ELSE 1 END");

            migrationBuilder.CreateTable(
                name: "ApiKeys",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    KeyPrefix = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    KeyHash = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    RevokedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastUsedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastUsedFrom = table.Column<string>(type: "TEXT", maxLength: 45, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ApiKeys", x => x.Id);
                });

            // Because the index is unique, inserting a second row with an existing KeyHash fails.
            migrationBuilder.CreateIndex(
                name: "IX_ApiKeys_KeyHash",
                table: "ApiKeys",
                column: "KeyHash",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored key row and every ApiRequireKey value.
            migrationBuilder.DropTable(
                name: "ApiKeys");

            migrationBuilder.DropColumn(
                name: "ApiRequireKey",
                table: "FiscalUserSettings");
        }
    }
}
