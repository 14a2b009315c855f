/*
 * Adds an optional scale code of up to 8 characters to products, with a filtered unique index over
 * business and code. Down removes the index first, then the column, reversing Up.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261116072158_ScaleCode")]
    public partial class ScaleCode : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing products need no value. The index filter skips rows where the
            // code is null, so any number of products in one business may have no code.
            migrationBuilder.AddColumn<string>(
                name: "ScaleCode",
                table: "products",
                type: "character varying(8)",
                maxLength: 8,
                nullable: true);

            // Unique per (BusinessId, ScaleCode) di kalangan produk aktif — kode yang
            // sudah dilepas saat soft-delete bebas dipakai produk lain.
            migrationBuilder.CreateIndex(
                name: "IX_products_scale_code",
                table: "products",
                columns: new[] { "BusinessId", "ScaleCode" },
                unique: true,
                filter: "\"ScaleCode\" IS NOT NULL AND \"IsDeleted\" = false");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped before the column it covers, the reverse of the order in Up.
            migrationBuilder.DropIndex(
                name: "IX_products_scale_code",
                table: "products");

            // This discards every stored scale code. Running Up again adds the column back empty.
            migrationBuilder.DropColumn(
                name: "ScaleCode",
                table: "products");
        }
    }
}
