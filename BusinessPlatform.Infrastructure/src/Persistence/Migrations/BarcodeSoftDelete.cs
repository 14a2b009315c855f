/*
 * Adds soft-delete columns to product_barcodes and narrows the unique (BusinessId, Barcode) index
 * so it covers only rows not marked deleted; Down restores the unfiltered index and drops the
 * columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261022065035_BarcodeSoftDelete")]
    public partial class BarcodeSoftDelete : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The index is dropped here so it can be rebuilt under the same name with a filter on
            // IsDeleted, a column that must be added first.
            migrationBuilder.DropIndex(
                name: "IX_product_barcodes_BusinessId_Barcode",
                table: "product_barcodes");

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "DeletedAtUtc",
                table: "product_barcodes",
                type: "timestamp with time zone",
                nullable: true);

            // Defaulting to false marks every existing row as live, so all of them stay covered by
            // the rebuilt index.
            migrationBuilder.AddColumn<bool>(
                name: "IsDeleted",
                table: "product_barcodes",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // For one BusinessId, a deleted row and a live row may share a barcode, but two live
            // rows still may not.
            migrationBuilder.CreateIndex(
                name: "IX_product_barcodes_BusinessId_Barcode",
                table: "product_barcodes",
                columns: new[] { "BusinessId", "Barcode" },
                unique: true,
                filter: "\"IsDeleted\" = false");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_product_barcodes_BusinessId_Barcode",
                table: "product_barcodes");

            migrationBuilder.DropColumn(
                name: "DeletedAtUtc",
                table: "product_barcodes");

            migrationBuilder.DropColumn(
                name: "IsDeleted",
                table: "product_barcodes");

            // This fails if a deleted and a live row share BusinessId and Barcode, since dropping
            // IsDeleted leaves both rows in place.
            migrationBuilder.CreateIndex(
                name: "IX_product_barcodes_BusinessId_Barcode",
                table: "product_barcodes",
                columns: new[] { "BusinessId", "Barcode" },
                unique: true);
        }
    }
}
