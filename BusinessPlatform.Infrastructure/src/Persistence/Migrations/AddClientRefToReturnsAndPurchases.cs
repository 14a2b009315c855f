using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Adds ClientRef to SaleReturn, Purchase, PurchaseReturn +
    /// partial unique indexes so the offline queue can replay these write
    /// endpoints idempotently.
    ///
    /// The index uses the <c>WHERE "ClientRef" IS NOT NULL</c> filter so legacy
    /// rows (recorded before these columns landed) coexist without collision.
    ///
    /// Down() drops the indexes and columns. The data lost is purely the optional client-
    /// side correlation tag — the server-side ids on every row are untouched.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20260928091633_AddClientRefToReturnsAndPurchases")]
    public partial class AddClientRefToReturnsAndPurchases : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable uuid so existing rows need no backfill and writers that send no ref keep
            // working.
            migrationBuilder.AddColumn<Guid>(
                name: "ClientRef",
                table: "sales_returns",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ClientRef",
                table: "purchases",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ClientRef",
                table: "purchase_returns",
                type: "uuid",
                nullable: true);

            // Unique on (BusinessId, ClientRef), so a replayed submission with the same ref for
            // the same business is rejected by the database, while two businesses may reuse one
            // ref.
            migrationBuilder.CreateIndex(
                name: "IX_sales_returns_BusinessId_ClientRef",
                table: "sales_returns",
                columns: new[] { "BusinessId", "ClientRef" },
                unique: true,
                filter: "\"ClientRef\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_purchases_BusinessId_ClientRef",
                table: "purchases",
                columns: new[] { "BusinessId", "ClientRef" },
                unique: true,
                filter: "\"ClientRef\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_purchase_returns_BusinessId_ClientRef",
                table: "purchase_returns",
                columns: new[] { "BusinessId", "ClientRef" },
                unique: true,
                filter: "\"ClientRef\" IS NOT NULL");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Indexes are dropped before their columns, reversing Up, since each index covers
            // ClientRef.
            migrationBuilder.DropIndex(
                name: "IX_sales_returns_BusinessId_ClientRef",
                table: "sales_returns");

            migrationBuilder.DropIndex(
                name: "IX_purchases_BusinessId_ClientRef",
                table: "purchases");

            migrationBuilder.DropIndex(
                name: "IX_purchase_returns_BusinessId_ClientRef",
                table: "purchase_returns");

            // Dropping the columns discards every stored ClientRef; reapplying Up brings them back
            // only as nulls, so replays recorded before the rollback can no longer be matched.
            migrationBuilder.DropColumn(
                name: "ClientRef",
                table: "sales_returns");

            migrationBuilder.DropColumn(
                name: "ClientRef",
                table: "purchases");

            migrationBuilder.DropColumn(
                name: "ClientRef",
                table: "purchase_returns");
        }
    }
}
