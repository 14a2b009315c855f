/*
 * Schema migration that adds two optional uuid columns to product_serials in Up and removes them
 * again in Down, so the two methods mirror each other. Both columns are nullable, so existing
 * serial rows need no backfill and simply read as null.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261101184608_SerialReturnsAndTransfers")]
    public partial class SerialReturnsAndTransfers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Adds only the two scalar provenance columns on product_serials.
            // No FK constraints are created here.
            migrationBuilder.AddColumn<Guid>(
                name: "PurchaseReturnId",
                table: "product_serials",
                type: "uuid",
                nullable: true);

            // Nullable like the first column, so no serial is required to have a transfer
            // recorded.
            migrationBuilder.AddColumn<Guid>(
                name: "TransferId",
                table: "product_serials",
                type: "uuid",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back permanently discards every value stored in this column.
            migrationBuilder.DropColumn(
                name: "PurchaseReturnId",
                table: "product_serials");

            // Neither dropped column depends on the other in this migration, so the drop order has
            // no effect.
            migrationBuilder.DropColumn(
                name: "TransferId",
                table: "product_serials");
        }
    }
}
