/*
 * Reverses the PosKasa2 schema change on SQL Server: it drops thirteen POS tables, then removes
 * three indexes on PosProducts, then deletes two cashier columns from Receipts and fifteen columns
 * from PosProducts. Entity Framework Core runs these operations in the order written, so the
 * sequence of tables, then indexes, then columns matters.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace FenteBex.MAUI.Shared.Migrations.SqlServer
{
    /// <inheritdoc />
    public partial class PosKasa2 : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table discards its rows, and nothing here copies them first, so rolling
            // back loses all data held in these tables.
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

            // PosModifierGroups comes after PosModifierOptions and PosProductModifierGroups; if
            // either holds a foreign key to it, SQL Server would reject dropping it earlier.
            migrationBuilder.DropTable(
                name: "PosModifierGroups");

            // Indexes go before the columns they cover because SQL Server refuses to drop a column
            // that an index still references; this one covers CategoryId.
            migrationBuilder.DropIndex(
                name: "IX_PosProducts_CategoryId",
                table: "PosProducts");

            // This composite index spans Origin, ExternalId and ExternalVariantId, so it must be
            // gone before any of those three DropColumn calls below.
            migrationBuilder.DropIndex(
                name: "IX_PosProducts_Origin_ExternalId_ExternalVariantId",
                table: "PosProducts");

            migrationBuilder.DropIndex(
                name: "IX_PosProducts_VariantGroup",
                table: "PosProducts");

            // Receipts keeps its rows; only the cashier name and user id values are lost.
            migrationBuilder.DropColumn(
                name: "CashierName",
                table: "Receipts");

            migrationBuilder.DropColumn(
                name: "CashierUserId",
                table: "Receipts");

            // CategoryId can be dropped only because IX_PosProducts_CategoryId was removed above.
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

            // VariantGroup relies on IX_PosProducts_VariantGroup having been dropped earlier.
            migrationBuilder.DropColumn(
                name: "VariantGroup",
                table: "PosProducts");
        }
    }
}
