/*
 * Adds an optional VariantId to party_item_rates and splits the uniqueness of party rates by it,
 * so one party and product can hold one base rate plus one rate per variant. Up drops the old
 * index first because its replacement reuses the same name; Down undoes each step in reverse.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261012204031_PartyVariantRates")]
    public partial class PartyVariantRates : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Replace the single party+product unique index with two PARTIAL unique
            // indexes: one for base rates (variant NULL), one for variant rows, so the
            // base rate for a party stays unique among base rates.
            migrationBuilder.DropIndex(
                name: "IX_party_item_rates_BusinessId_PartyId_ProductId",
                table: "party_item_rates");

            // Nullable, so every existing row keeps a null VariantId and counts as a base rate.
            migrationBuilder.AddColumn<System.Guid>(
                name: "VariantId",
                table: "party_item_rates",
                type: "uuid",
                nullable: true);

            // The filter excludes variant rows, so for party P and product X a second null-variant
            // row is rejected, while variant rows never collide with the base one.
            migrationBuilder.CreateIndex(
                name: "IX_party_item_rates_BusinessId_PartyId_ProductId",
                table: "party_item_rates",
                columns: new[] { "BusinessId", "PartyId", "ProductId" },
                unique: true,
                filter: "\"VariantId\" IS NULL");

            // Rows for P and X with variants V1 and V2 are both accepted; a second V1 row is
            // rejected.
            migrationBuilder.CreateIndex(
                name: "IX_party_item_rates_BusinessId_PartyId_ProductId_VariantId",
                table: "party_item_rates",
                columns: new[] { "BusinessId", "PartyId", "ProductId", "VariantId" },
                unique: true,
                filter: "\"VariantId\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Both filtered indexes refer to VariantId, so they are removed before the column.
            migrationBuilder.DropIndex(
                name: "IX_party_item_rates_BusinessId_PartyId_ProductId",
                table: "party_item_rates");

            migrationBuilder.DropIndex(
                name: "IX_party_item_rates_BusinessId_PartyId_ProductId_VariantId",
                table: "party_item_rates");

            migrationBuilder.DropColumn(
                name: "VariantId",
                table: "party_item_rates");

            // With variants gone, rows left for the same party and product become duplicates, so
            // this unfiltered index needs at most one such row each.
            migrationBuilder.CreateIndex(
                name: "IX_party_item_rates_BusinessId_PartyId_ProductId",
                table: "party_item_rates",
                columns: new[] { "BusinessId", "PartyId", "ProductId" },
                unique: true);
        }
    }
}
