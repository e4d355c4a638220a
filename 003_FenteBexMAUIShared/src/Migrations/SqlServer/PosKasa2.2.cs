using FenteBex.MAUI.Shared.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace FenteBex.MAUI.Shared.Migrations.SqlServer
{
    /// <inheritdoc />
    [DbContext(typeof(SqlServerApplicationDbContext))]
    [Migration("20261107140600_PosKasa2")]
    public partial class PosKasa2 : Migration
    {
        /// <summary>
        /// Applying this step changes no schema, but EF Core still records its migration ID in the
        /// history table.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }
    }
}
