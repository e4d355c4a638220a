using FenteBex.MAUI.Shared.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace FenteBex.MAUI.Shared.Migrations.SQLite
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261107140556_PosKasa2")]
    public partial class PosKasa2 : Migration
    {
    }
}
