using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace FenteBex.MAUI.Shared.Migrations.SQLite
{
    /// <inheritdoc />
    public partial class ErpReceiptDelayDefault5 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Legacy wartości ErpReceiptDelay = 1 (i potencjalnie 10) z poprzedniej wersji
            migrationBuilder.Sql("UPDATE FiscalUserSettings SET ErpReceiptDelay = 5 WHERE ErpReceiptDelay IN (1, 10);");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
