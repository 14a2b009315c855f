/*
 * Entity Framework Core migration that changes the schema in one step. Up adds two optional uuid
 * columns to stock_adjustments, which let one adjustment row point at another, plus four required
 * numeric(18,4) amount columns on purchases and purchase_lines. It then indexes the reversal link.
 * Down undoes all of it in reverse, removing the index before the columns it covers.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using System;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260818055830_AddContainerExchangeAndAdjustmentReversal")]
    public partial class AddContainerExchangeAndAdjustmentReversal : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing adjustments stay valid without a value. No foreign key is
            // declared, so the database does not check that the referenced adjustment exists.
            migrationBuilder.AddColumn<Guid>(
                name: "ReversedByAdjustmentId",
                table: "stock_adjustments",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ReversesAdjustmentId",
                table: "stock_adjustments",
                type: "uuid",
                nullable: true);

            // Because the column is non-nullable, defaultValue 0 fills every existing purchase
            // row. Precision 18 with scale 4 allows 14 integer digits and 4 decimals, for example
            // 12345678901234.5678.
            migrationBuilder.AddColumn<decimal>(
                name: "ContainerCreditTotal",
                table: "purchases",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "ContainerReliefTotal",
                table: "purchases",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Existing purchase lines get 0 here as well, under the same precision rule as the
            // purchase totals.
            migrationBuilder.AddColumn<decimal>(
                name: "ContainerQty",
                table: "purchase_lines",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "ContainerValue",
                table: "purchase_lines",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // The filter leaves out rows with no reversal link, so only reversing adjustments are
            // indexed. BusinessId comes first, so lookups scoped to a business can use the index.
            // The index is not unique, so the database allows duplicate links.
            migrationBuilder.CreateIndex(
                name: "IX_stock_adjustments_BusinessId_ReversesAdjustmentId",
                table: "stock_adjustments",
                columns: new[] { "BusinessId", "ReversesAdjustmentId" },
                filter: "\"ReversesAdjustmentId\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index covers ReversesAdjustmentId, so it is dropped before that column is
            // removed.
            migrationBuilder.DropIndex(
                name: "IX_stock_adjustments_BusinessId_ReversesAdjustmentId",
                table: "stock_adjustments");

            migrationBuilder.DropColumn(
                name: "ReversedByAdjustmentId",
                table: "stock_adjustments");

            migrationBuilder.DropColumn(
                name: "ReversesAdjustmentId",
                table: "stock_adjustments");

            migrationBuilder.DropColumn(
                name: "ContainerCreditTotal",
                table: "purchases");

            migrationBuilder.DropColumn(
                name: "ContainerReliefTotal",
                table: "purchases");

            migrationBuilder.DropColumn(
                name: "ContainerQty",
                table: "purchase_lines");

            // Dropping these columns discards their stored values. Running Up again brings the
            // columns back with 0, not the old amounts.
            migrationBuilder.DropColumn(
                name: "ContainerValue",
                table: "purchase_lines");
        }
    }
}
