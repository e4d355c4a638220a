/*
 * Adds ten nullable columns to the Receipts table and then an index on ElzabNextRetryAt. Up adds
 * every column before creating the index, because the index needs its column to exist. Down undoes
 * this in reverse: it drops the index first and then each column. All the new columns allow NULL,
 * so rows already in the table get NULL and no default values are needed. The partial class in the
 * designer file records the full model as it stands after this step.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using FenteBex.MAUI.Shared.Data;

#nullable disable

namespace FenteBex.MAUI.Shared.Migrations.SQLite
{
    /// <inheritdoc />
    public partial class ElzabJwsPending : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // DateTime values go into a TEXT column in SQLite. Because the column is nullable,
            // existing receipts stay valid without any backfill.
            migrationBuilder.AddColumn<DateTime>(
                name: "ElzabErrorReportedAt",
                table: "Receipts",
                type: "TEXT",
                nullable: true);

            // Precision 18 and scale 2 are model metadata. SQLite stores the value as TEXT, like
            // the other decimal columns in the model snapshot.
            migrationBuilder.AddColumn<decimal>(
                name: "ElzabExpectedTotal",
                table: "Receipts",
                type: "TEXT",
                precision: 18,
                scale: 2,
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "ElzabExpiredAt",
                table: "Receipts",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "ElzabFirstPendingAt",
                table: "Receipts",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ElzfenteBexDay",
                table: "Receipts",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ElzabLastError",
                table: "Receipts",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "ElzabNextRetryAt",
                table: "Receipts",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ElzabPendingJson",
                table: "Receipts",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ElzabPrinterIdentity",
                table: "Receipts",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "ElzabReceiptNo",
                table: "Receipts",
                type: "INTEGER",
                nullable: true);

            // This runs after all the AddColumn calls because it refers to ElzabNextRetryAt. The
            // snapshot declares the same index on the Receipt entity, so the model and the schema
            // agree.
            migrationBuilder.CreateIndex(
                name: "IX_Receipts_ElzabNextRetryAt",
                table: "Receipts",
                column: "ElzabNextRetryAt");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped before the ElzabNextRetryAt column, since the column cannot be
            // removed while an index still refers to it.
            migrationBuilder.DropIndex(
                name: "IX_Receipts_ElzabNextRetryAt",
                table: "Receipts");

            // Columns are dropped one by one; after this, Receipts has the same shape as before Up
            // ran.
            migrationBuilder.DropColumn(
                name: "ElzabErrorReportedAt",
                table: "Receipts");

            migrationBuilder.DropColumn(
                name: "ElzabExpectedTotal",
                table: "Receipts");

            migrationBuilder.DropColumn(
                name: "ElzabExpiredAt",
                table: "Receipts");

            migrationBuilder.DropColumn(
                name: "ElzabFirstPendingAt",
                table: "Receipts");

            migrationBuilder.DropColumn(
                name: "ElzfenteBexDay",
                table: "Receipts");

            migrationBuilder.DropColumn(
                name: "ElzabLastError",
                table: "Receipts");

            migrationBuilder.DropColumn(
                name: "ElzabNextRetryAt",
                table: "Receipts");

            migrationBuilder.DropColumn(
                name: "ElzabPendingJson",
                table: "Receipts");

            migrationBuilder.DropColumn(
                name: "ElzabPrinterIdentity",
                table: "Receipts");

            migrationBuilder.DropColumn(
                name: "ElzabReceiptNo",
                table: "Receipts");
        }
    }
}
