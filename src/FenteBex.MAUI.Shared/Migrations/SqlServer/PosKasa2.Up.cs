/*
 * Extends the SQL Server schema in one forward step. It adds fifteen columns to the existing
 * PosProducts table and two to Receipts, creates thirteen new tables, and then builds ten indexes
 * on the changed and new tables. The two attributes bind the migration to
 * SqlServerApplicationDbContext and give it the identifier that EF Core uses to order it among the
 * other migrations and to record it as applied. Up only queues MigrationBuilder operations, and
 * they run in the order written. PosProducts already exists, and PosModifierGroups is created
 * before the two tables whose foreign keys point at it, so every referenced table is in place when
 * its constraint is created.
 */
using System;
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
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both Receipts columns are nullable, so rows already in the table get NULL and no
            // default is needed. nvarchar(max) puts no length limit on the stored name.
            migrationBuilder.AddColumn<string>(
                name: "CashierName",
                table: "Receipts",
                type: "nvarchar(max)",
                nullable: true);

            // CashierUserId is a plain nullable int. Nothing in this method creates a foreign key
            // or an index for it, so the database does not check its value against any other
            // table.
            migrationBuilder.AddColumn<int>(
                name: "CashierUserId",
                table: "Receipts",
                type: "int",
                nullable: true);

            // The column is nullable, so existing products start with no category value. It gets
            // its own index, IX_PosProducts_CategoryId, among the indexes created at the end.
            migrationBuilder.AddColumn<int>(
                name: "CategoryId",
                table: "PosProducts",
                type: "int",
                nullable: true);

            // The limit of 9 characters is enforced by the column type, so SQL Server rejects a
            // longer value with a truncation error instead of storing it. PosCategories.Color
            // below uses the same width.
            migrationBuilder.AddColumn<string>(
                name: "Color",
                table: "PosProducts",
                type: "nvarchar(9)",
                maxLength: 9,
                nullable: true);

            // Nullable int with no constraint or index created here, so a product without a value
            // holds NULL.
            migrationBuilder.AddColumn<int>(
                name: "DepositProductId",
                table: "PosProducts",
                type: "int",
                nullable: true);

            // SQL Server only accepts a NOT NULL column on a table that may already hold rows if a
            // default is supplied. Every product already in the table is filled with the
            // defaultValue given here.
            migrationBuilder.AddColumn<string>(
                name: "DisplayName",
                table: "PosProducts",
                type: "nvarchar(200)",
                maxLength: 200,
                nullable: false,
                defaultValue: "");

            // Both external identifier columns are capped at 64 characters and are nullable. Rows
            // with NULL in them still appear in the composite index on Origin, ExternalId and
            // ExternalVariantId.
            migrationBuilder.AddColumn<string>(
                name: "ExternalId",
                table: "PosProducts",
                type: "nvarchar(64)",
                maxLength: 64,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ExternalVariantId",
                table: "PosProducts",
                type: "nvarchar(64)",
                maxLength: 64,
                nullable: true);

            // ImagePath is capped at 260 characters, while ImageUrl, added next, allows up to
            // 1000.
            migrationBuilder.AddColumn<string>(
                name: "ImagePath",
                table: "PosProducts",
                type: "nvarchar(260)",
                maxLength: 260,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ImageUrl",
                table: "PosProducts",
                type: "nvarchar(1000)",
                maxLength: 1000,
                nullable: true);

            // A non-nullable bit needs a default for existing rows, so every current product gets
            // false (0).
            migrationBuilder.AddColumn<bool>(
                name: "LocalOverride",
                table: "PosProducts",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Origin is stored as a plain int. Existing products receive 0 because the column is
            // NOT NULL. It is the leading column of the composite index built later, so queries
            // that filter on it can seek that index.
            migrationBuilder.AddColumn<int>(
                name: "Origin",
                table: "PosProducts",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Like LocalOverride, this NOT NULL bit is set to false on every product already
            // present.
            migrationBuilder.AddColumn<bool>(
                name: "PriceAtSale",
                table: "PosProducts",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Every existing product gets SortOrder 0, so they all start tied on this column.
            migrationBuilder.AddColumn<int>(
                name: "SortOrder",
                table: "PosProducts",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // decimal(18,2) keeps two digits after the point and sixteen before it, so the largest
            // magnitude it can hold is 9999999999999999.99. Because the column is nullable, NULL
            // remains a separate state from 0.
            migrationBuilder.AddColumn<decimal>(
                name: "Stock",
                table: "PosProducts",
                type: "decimal(18,2)",
                nullable: true);

            // datetime2 stores no time zone or offset, so the code that writes SyncedAt and the
            // code that reads it must agree on one.
            migrationBuilder.AddColumn<DateTime>(
                name: "SyncedAt",
                table: "PosProducts",
                type: "datetime2",
                nullable: true);

            // VariantGroup holds up to 100 characters and gets its own non-unique index below, so
            // rows sharing a value can be found without scanning the table.
            migrationBuilder.AddColumn<string>(
                name: "VariantGroup",
                table: "PosProducts",
                type: "nvarchar(100)",
                maxLength: 100,
                nullable: true);

            // PosAuditLog is the only new table whose identity is bigint, seeded at 1 and
            // increasing by 1 per insert. UserId, UserName and ReceiptId are plain nullable
            // columns with no foreign key. Entries are therefore neither blocked nor removed by
            // changes to user or receipt rows.
            migrationBuilder.CreateTable(
                name: "PosAuditLog",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Action = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    At = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UserId = table.Column<int>(type: "int", nullable: true),
                    UserName = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: true),
                    Details = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: true),
                    ReceiptId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    // The key covers Id alone. Time-based lookups rely on IX_PosAuditLog_At,
                    // created further down.
                    table.PrimaryKey("PK_PosAuditLog", x => x.Id);
                });

            // PosCategories requires a Name of up to 60 characters, while Color and Icon are
            // optional. IsArchived is an ordinary bit column, so archiving a category does not
            // remove the row.
            migrationBuilder.CreateTable(
                name: "PosCategories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(60)", maxLength: 60, nullable: false),
                    Color = table.Column<string>(type: "nvarchar(9)", maxLength: 9, nullable: true),
                    Icon = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: true),
                    SortOrder = table.Column<int>(type: "int", nullable: false),
                    IsArchived = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PosCategories", x => x.Id);
                });

            // Percent and Amount are both nullable, and no check constraint relates them. The
            // schema therefore accepts a row with either one, both or neither set, and the code
            // that reads Scope and these fields must decide which combinations are valid.
            migrationBuilder.CreateTable(
                name: "PosDiscountPresets",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    Percent = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    RequiresReason = table.Column<bool>(type: "bit", nullable: false),
                    RequiresManager = table.Column<bool>(type: "bit", nullable: false),
                    Scope = table.Column<int>(type: "int", nullable: false),
                    SortOrder = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PosDiscountPresets", x => x.Id);
                });

            // Each PosImportBackups row keeps its whole payload in the NOT NULL nvarchar(max) Json
            // column. UndoneAt stays NULL until a value is written.
            migrationBuilder.CreateTable(
                name: "PosImportBackups",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    FileName = table.Column<string>(type: "nvarchar(260)", maxLength: 260, nullable: false),
                    Summary = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                    Json = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UndoneAt = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PosImportBackups", x => x.Id);
                });

            // Min and Max are plain ints with no check constraint, so the database accepts
            // negative values or a Min greater than Max. Any rule between them must be kept by the
            // writing code.
            migrationBuilder.CreateTable(
                name: "PosModifierGroups",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(60)", maxLength: 60, nullable: false),
                    Required = table.Column<bool>(type: "bit", nullable: false),
                    Min = table.Column<int>(type: "int", nullable: false),
                    Max = table.Column<int>(type: "int", nullable: false),
                    SortOrder = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PosModifierGroups", x => x.Id);
                });

            // KasaReceiptId is required and is made unique by IX_PosOmsOrders_KasaReceiptId, which
            // allows one row per receipt value. Attempts is NOT NULL, while NextAttemptAt,
            // FilesSentAt and LastError are nullable.
            migrationBuilder.CreateTable(
                name: "PosOmsOrders",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    KasaReceiptId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    Oms = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    Marker = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    State = table.Column<int>(type: "int", nullable: false),
                    OmsOrderId = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    Attempts = table.Column<int>(type: "int", nullable: false),
                    LastError = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    NextAttemptAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    FilesSentAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    OmsStatusId = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: true),
                    MarkerFieldId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PosOmsOrders", x => x.Id);
                });

            // A parked cart stores its contents as Json and its Total as a separate decimal(18,2)
            // column, so the total can be read without parsing the JSON.
            migrationBuilder.CreateTable(
                name: "PosParkedCarts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(60)", maxLength: 60, nullable: true),
                    Json = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UserId = table.Column<int>(type: "int", nullable: true),
                    UserName = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: true),
                    Total = table.Column<decimal>(type: "decimal(18,2)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PosParkedCarts", x => x.Id);
                });

            // IdempotencyKey is required and gets a unique index below. A second insert with the
            // same key fails with a unique-key violation, so one key can never produce two payment
            // rows. KasaReceiptId here is nullable and not indexed.
            migrationBuilder.CreateTable(
                name: "PosPayments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    IdempotencyKey = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    Method = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    Provider = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    KasaReceiptId = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    AuthCode = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: true),
                    MaskedPan = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: true),
                    ProviderTransactionId = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    Message = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PosPayments", x => x.Id);
                });

            // Each PosProductCodes row links one Code string to one product through the required
            // ProductId.
            migrationBuilder.CreateTable(
                name: "PosProductCodes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ProductId = table.Column<int>(type: "int", nullable: false),
                    Code = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PosProductCodes", x => x.Id);
                    // With Cascade, deleting a PosProducts row also deletes its code rows. The
                    // constraint can be created here because PosProducts already exists.
                    table.ForeignKey(
                        name: "FK_PosProductCodes_PosProducts_ProductId",
                        column: x => x.ProductId,
                        principalTable: "PosProducts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Id carries no identity annotation, so every insert into PosSettings must supply the
            // Id explicitly. The settings themselves sit in a single Json document stamped with
            // UpdatedAt.
            migrationBuilder.CreateTable(
                name: "PosSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false),
                    Json = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PosSettings", x => x.Id);
                });

            // Each user row stores its own hash, salt, algorithm name and iteration count, so a
            // PIN is checked with the parameters stored on that same row. FailedAttempts and
            // LockedUntil are plain columns that no database logic updates.
            migrationBuilder.CreateTable(
                name: "PosUsers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false),
                    PinHash = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    PinSalt = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false),
                    PinAlgo = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    PinIterations = table.Column<int>(type: "int", nullable: false),
                    Role = table.Column<int>(type: "int", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    FailedAttempts = table.Column<int>(type: "int", nullable: false),
                    LockedUntil = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    LastLoginAt = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PosUsers", x => x.Id);
                });

            // PosModifierOptions must be created after PosModifierGroups, because its foreign key
            // needs the referenced table to exist. Reversing the two CreateTable calls would make
            // the constraint fail.
            migrationBuilder.CreateTable(
                name: "PosModifierOptions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    GroupId = table.Column<int>(type: "int", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(60)", maxLength: 60, nullable: false),
                    ShortName = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    PriceDelta = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    IsDefault = table.Column<bool>(type: "bit", nullable: false),
                    SortOrder = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PosModifierOptions", x => x.Id);
                    // With Cascade, deleting a modifier group removes all of its options.
                    table.ForeignKey(
                        name: "FK_PosModifierOptions_PosModifierGroups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "PosModifierGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PosProductModifierGroups is a link table between PosProducts and PosModifierGroups,
            // with a SortOrder for each link.
            migrationBuilder.CreateTable(
                name: "PosProductModifierGroups",
                columns: table => new
                {
                    ProductId = table.Column<int>(type: "int", nullable: false),
                    GroupId = table.Column<int>(type: "int", nullable: false),
                    SortOrder = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key lets a product be linked to a given group at most once.
                    // Its index leads with ProductId, so lookups by product use it, while lookups
                    // by GroupId need the separate index created at the end.
                    table.PrimaryKey("PK_PosProductModifierGroups", x => new { x.ProductId, x.GroupId });
                    table.ForeignKey(
                        name: "FK_PosProductModifierGroups_PosModifierGroups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "PosModifierGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Both foreign keys cascade, so deleting either the product or the modifier
                    // group removes the link row.
                    table.ForeignKey(
                        name: "FK_PosProductModifierGroups_PosProducts_ProductId",
                        column: x => x.ProductId,
                        principalTable: "PosProducts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_PosProducts_CategoryId",
                table: "PosProducts",
                column: "CategoryId");

            // This index is not unique, so the database allows duplicate Origin, ExternalId and
            // ExternalVariantId triples. It can be sought by Origin, by Origin and ExternalId, or
            // by all three, but a filter on ExternalId alone cannot seek it.
            migrationBuilder.CreateIndex(
                name: "IX_PosProducts_Origin_ExternalId_ExternalVariantId",
                table: "PosProducts",
                columns: new[] { "Origin", "ExternalId", "ExternalVariantId" });

            migrationBuilder.CreateIndex(
                name: "IX_PosProducts_VariantGroup",
                table: "PosProducts",
                column: "VariantGroup");

            // The index on At lets reads of audit entries by time range or in time order avoid
            // scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_PosAuditLog_At",
                table: "PosAuditLog",
                column: "At");

            // The GroupId index serves loading one group's options and finding the child rows when
            // a group delete cascades.
            migrationBuilder.CreateIndex(
                name: "IX_PosModifierOptions_GroupId",
                table: "PosModifierOptions",
                column: "GroupId");

            // KasaReceiptId is NOT NULL, so this unique index allows exactly one PosOmsOrders row
            // per receipt value, and a duplicate insert fails.
            migrationBuilder.CreateIndex(
                name: "IX_PosOmsOrders_KasaReceiptId",
                table: "PosOmsOrders",
                column: "KasaReceiptId",
                unique: true);

            // This unique index is what enforces the rule that one IdempotencyKey maps to at most
            // one PosPayments row.
            migrationBuilder.CreateIndex(
                name: "IX_PosPayments_IdempotencyKey",
                table: "PosPayments",
                column: "IdempotencyKey",
                unique: true);

            // The index on Code is not unique, so the same code may be stored for several products
            // or twice for one. A lookup by code can return more than one row.
            migrationBuilder.CreateIndex(
                name: "IX_PosProductCodes_Code",
                table: "PosProductCodes",
                column: "Code");

            // The ProductId index supports loading a product's codes and the cascade delete from
            // PosProducts.
            migrationBuilder.CreateIndex(
                name: "IX_PosProductCodes_ProductId",
                table: "PosProductCodes",
                column: "ProductId");

            // The primary key of PosProductModifierGroups leads with ProductId, so this index is
            // needed for lookups and cascades by GroupId.
            migrationBuilder.CreateIndex(
                name: "IX_PosProductModifierGroups_GroupId",
                table: "PosProductModifierGroups",
                column: "GroupId");
        }
    }
}
