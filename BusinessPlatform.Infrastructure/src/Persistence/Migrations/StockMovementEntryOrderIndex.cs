/*
 * EF Core migration that adds a non-unique composite index on stock_movements when applied and
 * drops it when rolled back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

/// <summary>
/// Stok hareketi giriş sırası indeksi (BusinessId + CreatedAtUtc + Id).
/// </summary>
[DbContext(typeof(AppDbContext))]
[Migration("20261006213503_StockMovementEntryOrderIndex")]
public partial class StockMovementEntryOrderIndex : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Column order matters: BusinessId leads so per-business queries can use the index, and Id
        // after CreatedAtUtc gives rows with equal timestamps a fixed order.
        migrationBuilder.CreateIndex(
            name: "IX_stock_movements_BusinessId_CreatedAtUtc_Id",
            table: "stock_movements",
            columns: ["BusinessId", "CreatedAtUtc", "Id"]);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The name and table must match those in Up, or rollback cannot find the index.
        migrationBuilder.DropIndex(
            name: "IX_stock_movements_BusinessId_CreatedAtUtc_Id",
            table: "stock_movements");
    }
}
