/*
 * Reverses a schema step for the SQLite database by tearing down point-of-sale structures. It
 * drops thirteen Pos tables, then three indexes on PosProducts, then two cashier columns from
 * Receipts and fifteen columns from PosProducts. EF Core runs the steps in the order written, so
 * the order matters for tables and indexes that depend on each other. Any rows in the dropped
 * tables and values in the dropped columns are discarded, not kept.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace FenteBex.MAUI.Shared.Migrations.SQLite
{
    /// <inheritdoc />
    public partial class PosKasa2 : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each DropTable removes the table and all its rows, so rolling back and reapplying
            // leaves these tables empty.
            migrationBuilder.DropTable(
                name: "PosAuditLog");

            migrationBuilder.DropTable(
                name: "PosCategories");

            migrationBuilder.DropTable(
                name: "PosDiscountPresets");

            migrationBuilder.DropTable(
                name: "PosImportBackups");

            migrationBuilder.DropTable(
                name: "PosModifierOptions");

            migrationBuilder.DropTable(
                name: "PosOmsOrders");

            migrationBuilder.DropTable(
                name: "PosParkedCarts");

            migrationBuilder.DropTable(
                name: "PosPayments");

            migrationBuilder.DropTable(
                name: "PosProductCodes");

            migrationBuilder.DropTable(
                name: "PosProductModifierGroups");

            migrationBuilder.DropTable(
                name: "PosSettings");

            migrationBuilder.DropTable(
                name: "PosUsers");

            // PosModifierGroups is dropped only after PosModifierOptions and
            // PosProductModifierGroups, so any of those that still refer to it are gone first.
            migrationBuilder.DropTable(
                name: "PosModifierGroups");

            // The indexes go before the columns they cover. For example, IX_PosProducts_CategoryId
            // must be removed before CategoryId is dropped below, and the composite
            // Origin/ExternalId/ExternalVariantId index before those three columns.
            migrationBuilder.DropIndex(
                name: "IX_PosProducts_CategoryId",
                table: "PosProducts");

            migrationBuilder.DropIndex(
                name: "IX_PosProducts_Origin_ExternalId_ExternalVariantId",
                table: "PosProducts");

            migrationBuilder.DropIndex(
                name: "IX_PosProducts_VariantGroup",
                table: "PosProducts");

            // Receipts rows stay, but the cashier they were tied to is no longer recorded.
            migrationBuilder.DropColumn(
                name: "CashierName",
                table: "Receipts");

            migrationBuilder.DropColumn(
                name: "CashierUserId",
                table: "Receipts");

            // These fifteen drops leave PosProducts rows in place while discarding their
            // per-column values, such as Stock and PriceAtSale.
            migrationBuilder.DropColumn(
                name: "CategoryId",
                table: "PosProducts");

            migrationBuilder.DropColumn(
                name: "Color",
                table: "PosProducts");

            migrationBuilder.DropColumn(
                name: "DepositProductId",
                table: "PosProducts");

            migrationBuilder.DropColumn(
                name: "DisplayName",
                table: "PosProducts");

            migrationBuilder.DropColumn(
                name: "ExternalId",
                table: "PosProducts");

            migrationBuilder.DropColumn(
                name: "ExternalVariantId",
                table: "PosProducts");

            migrationBuilder.DropColumn(
                name: "ImagePath",
                table: "PosProducts");

            migrationBuilder.DropColumn(
                name: "ImageUrl",
                table: "PosProducts");

            migrationBuilder.DropColumn(
                name: "LocalOverride",
                table: "PosProducts");

            migrationBuilder.DropColumn(
                name: "Origin",
                table: "PosProducts");

            migrationBuilder.DropColumn(
                name: "PriceAtSale",
                table: "PosProducts");

            migrationBuilder.DropColumn(
                name: "SortOrder",
                table: "PosProducts");

            migrationBuilder.DropColumn(
                name: "Stock",
                table: "PosProducts");

            migrationBuilder.DropColumn(
                name: "SyncedAt",
                table: "PosProducts");

            migrationBuilder.DropColumn(
                name: "VariantGroup",
                table: "PosProducts");
        }
    }
}
